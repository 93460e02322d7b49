/*
 * Holds the settings of one map frame: an SRS definition string, units, maximum extent and
 * resolution, tile size and a single-tile flag, all settable after construction.
 */
using System;

namespace quanelin.Core3.Web.MapResources
{
    public class DataFrame
    {   
		public int? TileSizeX
		{
			get;
			set;
		}
		public int? TileSizeY
		{
			get;
			set;
		}
		public string SrsDefinition
		{
			get;
			set;
		}
		public MapBounds MaxExtent
		{
			get;
			set;
		}
		public double? MaxResolution
		{
			get;
			set;
		}
        public string Units
        {
            get;
            set;
        }
        public Boolean SingleTile
        {
            get;
            set;
        }
        public DataFrame()
		{ 
		}
       
        /// <summary>
        /// Copies each argument into its property and always turns SingleTile on, whereas the
        /// parameterless constructor leaves it false.
        /// </summary>
        public DataFrame(string srsDef, 
            MapUnits? units,
            MapBounds maxExtent, 
            double? maxResolution, 
			int? tileSizeX, 
			int? tileSizeY)
        {
            SrsDefinition = srsDef;
            // Units is kept as the enum member's name text; a null argument, or a value with no
            // named member, gives null.
            Units = units.HasValue ? Enum.GetName(typeof(MapUnits), units.Value) : null;
            MaxExtent = maxExtent;
            MaxResolution = maxResolution;
            TileSizeX = tileSizeX;
            TileSizeY = tileSizeY;
            SingleTile = true;
        }
       


    }
}

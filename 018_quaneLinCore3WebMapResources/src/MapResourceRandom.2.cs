namespace quanelin.Core3.Web.MapResources
{
    public partial class MapResourceRandom
    {
        /// <summary>
        /// The random points form one layer, named after the resource.
        /// </summary>
        public string[] GetLayers()
        {
            return new string[] { this.Name };
        }
    }
}

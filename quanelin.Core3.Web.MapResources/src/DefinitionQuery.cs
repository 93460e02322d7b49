namespace quanelin.Core3.Web.MapResources
{
    /// <summary>
    /// A class storing information about the 
    /// MapResource and its DefinitionQuery
    /// </summary>
    public class DefinitionQuery
    {
        /// <summary>
        /// The definition query.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Name of the layer in featuresource
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// Name of the MapResource.
        /// </summary>
        public string MapResourceName { get; set; }

    }
}

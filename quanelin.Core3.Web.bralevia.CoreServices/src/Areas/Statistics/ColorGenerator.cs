namespace quanelin.Core3.Web.bralevia.CoreServices.Areas.Statistics
{
    /// <summary>
    /// Gives each chart series its own colour, as an html colour, repeating after the last.
    /// </summary>
    public class ColorGenerator
    {
        private static readonly string[] colors = { "#1f77b4", "#ff7f0e", "#2ca02c", "#d62728", "#9467bd", "#8c564b", "#e377c2", "#7f7f7f", "#bcbd22", "#17becf" };
        private int next;

        public string GetNewColor()
        {
            return colors[next++ % colors.Length];
        }
    }
}

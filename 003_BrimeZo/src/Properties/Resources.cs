namespace BrimeZo.Properties
{
    internal static class Resources
    {
        /// <summary>The HTML sleep report: [[*]] takes the chart script, [[**]] the metrics table and images.</summary>
        internal static string report_template => Report.GetFromResources("BrimeZo.report_template.html");
    }
}

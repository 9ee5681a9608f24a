// Stand-in for the OxyPlot.Wpf package (not served by NuGet here), not the real one.
// Maps the XAML namespace the UI uses (xmlns:oxy="http://oxyplot.org/wpf") to OxyPlot.Wpf.

using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
[assembly: XmlnsPrefix("http://oxyplot.org/wpf", "oxy")]

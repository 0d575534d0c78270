// Stand-in for SharpVectors' SvgViewbox (package SharpVectors, not served by the registry here).
// An SVG renderer is not rebuilt: this is a plain control that holds the Source it is given and
// shows nothing, so that MainWindow's banner logo code runs.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]

namespace SharpVectors.Converters
{
    public class SvgViewbox : Viewbox
    {
        public Uri? Source { get; set; }
    }
}

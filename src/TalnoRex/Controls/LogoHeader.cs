/*
 * Shows the themed "LogoImage" resource that App registers, following theme changes.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace TalnoRex.Controls
{
    public class LogoHeader : Image
    {
        public LogoHeader()
        {
            Height = 60;
            Stretch = Stretch.Uniform;
            Bind(SourceProperty, this.GetResourceObservable("LogoImage"));
        }
    }
}

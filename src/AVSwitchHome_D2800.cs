using Janus.Crestron.AudioControl.DirectorSeries;

namespace AVSwitchHome
{
    /// <summary>
    /// The AudioControl Director D2800 IP driver: the class that Crestron Home creates.
    /// </summary>
    public class AVSwitchHome_D2800 : AVSwitchHome
    {
        public AVSwitchHome_D2800()
        {
            _model = AVSwitcher.Models.D2800;
        }
    }
}

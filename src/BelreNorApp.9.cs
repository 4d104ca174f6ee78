using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        private int ReadAgentHeartbeatPid()
        {
            return 0;
        }
    }
}

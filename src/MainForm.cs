using System.Windows.Forms;

namespace PcDiagnose
{
    sealed partial class MainForm
    {
    }
}

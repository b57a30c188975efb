// Stand-in for the Mobilizer control of the larger program, which StartupBooster preloads.
using System.Windows.Forms;

namespace RallaLia.PKM.Mobilizer
{
	public class Mobilizer : UserControl
	{
	}
}

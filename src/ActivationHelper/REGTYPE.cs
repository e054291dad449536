/*
 * Registration type codes with explicit values 0 through 11, plus APPLANGUAGE fixed at 0xff (255).
 */
using System.Net.Sockets;
using System.Web;
using System.Windows.Forms;

using MelsaVex.Helper.Logger;

namespace MelsaVex.Provider.ActivationHelper
{
	public enum REGTYPE
	{
		APP=0,
		USB=1,
		POWER=2,
		SWTRACKER = 3, 
		UPG1017=4,
		UPG1117=5,
		UPG1517=6,
		UPG1617= 7,
		AMTPROV=8,
		ITDNODE=9,
		ITDDASH=10,
		ITDSETUP=11,
		APPLANGUAGE=0xff
	}
}

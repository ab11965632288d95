/*
 * Holds WaitCommand, which the LED setters call after writes; its body is empty, so it adds no
 * delay.
 */
using EDispNetLib.Converters;
using Library.Interface;
using System.Timers;
using ManagedNvApi;

namespace Library.Hardware.RTX30
{
    public partial class iCX3Ctrl
    {
		#region Timing count Issue for patch command
		private void WaitCommand()
		{
		}
		#endregion
	}
}

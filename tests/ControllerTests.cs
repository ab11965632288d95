using Library.Hardware.RTX30;
using ManagedNvApi;
using Xunit;

// The tests share the one simulated controller, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Library.Hardware.RTX30.Tests
{
	/// <summary>
	/// Each test starts with a fresh simulated controller and connects to it on GPU 0.
	/// </summary>
	public abstract class ControllerTests
	{
		protected readonly iCX3Ctrl Ctrl;

		protected ControllerTests()
		{
			NvApi.Instance.ResetController();
			Ctrl = new iCX3Ctrl(0);
		}

		protected static SimulatedController Board
		{
			get { return NvApi.Instance.Controller; }
		}
	}
}

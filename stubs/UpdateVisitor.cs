// Stand-in for the hardware monitoring library's update visitor: it has each hardware, and each
// of its sub-hardware, read its sensors again.
using OpenHardwareMonitor.Hardware;

namespace OpenHardwareMonitor.GUI
{
	public class UpdateVisitor : IVisitor
	{
		public void VisitComputer(Computer computer)
		{
			computer.Traverse(this);
		}

		public void VisitHardware(IHardware hardware)
		{
			hardware.Update();
			foreach (var sub in hardware.SubHardware)
			{
				VisitHardware(sub);
			}
		}
	}
}

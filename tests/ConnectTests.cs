using System.Threading;
using Jalrobex.FilterWheels.IFW.Simulator;
using Xunit;

namespace Jalrobex.FilterWheels.IFW.Tests
{
    public class ConnectTests
    {
        private static int next;

        /// <summary>Attaches a simulated wheel under a port name of its own, as tests run in parallel.</summary>
        internal static WheelSimulator Attach(IFW_Model model, char wheelID, string firmware)
        {
            return new WheelSimulator("ttyIFWTest" + Interlocked.Increment(ref next), model, wheelID, firmware);
        }

        [Fact]
        public void ConnectIdentifiesTheWheel()
        {
            using (WheelSimulator wheel = Attach(IFW_Model.IFW3, 'A', "3.10"))
            using (IFW ifw = new IFW(wheel.Port))
            {
                wheel.CurrentFilter = 4;
                ifw.Connect();

                Assert.True(ifw.Connected);
                Assert.Equal(IFW_Model.IFW3, ifw.Model);
                Assert.Equal('A', ifw.WheelID);
                Assert.Equal(wheel.SerialNumber, ifw.SerialNumber);
                Assert.Equal(9, ifw.Names.Length);
                Assert.Equal(wheel.NamesOf('A'), ifw.Names);
                Assert.Equal(4, ifw.CurrentFilter);
            }
        }
    }
}

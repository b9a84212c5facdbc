/*
 * Checks how an IFW connects, disconnects and polls while idle, each test against a WheelSimulator
 * under a port name of its own. A test opens an IFW on the simulator's Port, changes the
 * simulator's state (filter, offsets, cable) and asserts what the IFW read or what reached the
 * simulator. Because the idle poll runs without any call, WaitFor retries a check instead of
 * asserting once.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using Jalrobex.FilterWheels.IFW.Simulator;
using Xunit;

namespace Jalrobex.FilterWheels.IFW.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Shared by both test classes through Attach. Interlocked.Increment gives each call its
        /// own number even when tests run at once, so the first port is /dev/ttyIFWTest1 and the
        /// next /dev/ttyIFWTest2.
        /// </summary>
        private static int next;

        /// <summary>Attaches a simulated wheel under a port name of its own, as tests run in parallel.</summary>
        internal static WheelSimulator Attach(IFW_Model model, char wheelID, string firmware)
        {
            return new WheelSimulator("ttyIFWTest" + Interlocked.Increment(ref next), model, wheelID, firmware);
        }

        /// <summary>On a PC whose culture writes a decimal comma, as the other tests run in the invariant one.</summary>
        [Fact]
        public void ConnectIdentifiesTheWheel()
        {
            // The culture is saved, set to de-DE for Connect only and put back right after it.
            // Parsed under de-DE, "3.10" would come out as 310, because that culture takes the dot
            // for a group separator, so the check for 3.1 would fail.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            using (WheelSimulator wheel = Attach(IFW_Model.IFW3, 'A', "3.10"))
            using (IFW ifw = new IFW(wheel.Port))
            {
                // Set before Connect, so the 4 asserted below can only come from asking the wheel,
                // not from the simulator's starting value of 1.
                wheel.CurrentFilter = 4;
                ifw.Connect();
                CultureInfo.CurrentCulture = culture;

                Assert.True(ifw.Connected);
                Assert.Equal(3.1, ifw.FirmwareVersion);
                Assert.Equal(IFW_Model.IFW3, ifw.Model);
                Assert.Equal('A', ifw.WheelID);
                Assert.Equal(wheel.SerialNumber, ifw.SerialNumber);
                // Wheel A of an IFW3 has 9 slots, which the simulator names A-1 to A-9.
                Assert.Equal(9, ifw.Names.Length);
                Assert.Equal(wheel.NamesOf('A'), ifw.Names);
                Assert.Equal(4, ifw.CurrentFilter);
            }
        }

        [Fact]
        public void ConnectReadsTheOffsetsOfAnIFWAboveFirmware203AndResetsOutOfRangeOnes()
        {
            using (WheelSimulator wheel = Attach(IFW_Model.IFW, 'A', "2.05"))
            using (IFW ifw = new IFW(wheel.Port))
            {
                wheel.CWOffset = 7;
                wheel.CCWOffset = 15;
                ifw.Connect();
                Assert.Equal(IFW_Model.IFW, ifw.Model);
                Assert.Equal(7, ifw.CWCenteringOffset);
                Assert.Equal(15, ifw.CCWCenteringOffset);
            }
            using (WheelSimulator wheel = Attach(IFW_Model.IFW, 'A', "2.05"))
            using (IFW ifw = new IFW(wheel.Port))
            {
                wheel.CWOffset = 25;
                wheel.CCWOffset = 2;
                ifw.Connect();
                // The simulator's offsets are back at 12, so Connect sent new offsets to the wheel
                // rather than only storing 12 for itself.
                Assert.Equal(12, wheel.CWOffset);
                Assert.Equal(12, wheel.CCWOffset);
                Assert.Equal(12, ifw.CWCenteringOffset);
                Assert.Equal(12, ifw.CCWCenteringOffset);
            }
        }

        [Theory]
        [InlineData(IFW_Model.IFW3, 'A', "unknown")]
        [InlineData(IFW_Model.IFW, 'F', "2.00")]
        public void ConnectDecidesTheModelFromTheNamesWhenTheFirmwareDoesNot(IFW_Model model, char wheelID, string firmware)
        {
            // Neither "unknown" nor "2.00" tells the model, so it must come from the names read: 9
            // for wheel A of an IFW3, 8 for wheel F of an IFW. Here the serial number is expected
            // as "****", not the simulator's "1001".
            using (WheelSimulator wheel = Attach(model, wheelID, firmware))
            using (IFW ifw = new IFW(wheel.Port))
            {
                ifw.Connect();
                Assert.Equal(model, ifw.Model);
                Assert.Equal(wheel.NamesOf(wheelID), ifw.Names);
                Assert.Equal("****", ifw.SerialNumber);
            }
        }

        [Fact]
        public void ConnectFailsOnAnUnlistedPortAndOnASilentWheel()
        {
            // No simulator is attached under this name, so Connect fails, and its message must
            // name the port.
            using (IFW unlisted = new IFW("/dev/ttyIFWNone"))
            {
                Exception error = Assert.ThrowsAny<Exception>(() => unlisted.Connect());
                Assert.Contains("/dev/ttyIFWNone", error.Message);
            }
            using (WheelSimulator wheel = Attach(IFW_Model.IFW3, 'A', "3.10"))
            using (IFW ifw = new IFW(wheel.Port))
            {
                // With the cable pulled, the simulator drops what comes in and answers nothing.
                // Connect must then time out and leave the IFW unconnected, and the same object
                // must connect again once the cable is back.
                wheel.CablePulled = true;
                TimeoutException timeout = Assert.Throws<TimeoutException>(() => ifw.Connect());
                Assert.StartsWith("Timed out connecting to the IFW.", timeout.Message);
                Assert.False(ifw.Connected);

                wheel.CablePulled = false;
                ifw.Connect();
                Assert.True(ifw.Connected);

                // Connect while connected does nothing, so nothing is read again.
                wheel.CurrentFilter = 6;
                ifw.Connect();
                // Still the 1 that the Connect above read from the simulator's starting filter.
                Assert.Equal(1, ifw.CurrentFilter);
            }
        }

        [Fact]
        public void DisconnectSendsTheExitCommandAndClosesThePort_DisposeDisconnects()
        {
            using (WheelSimulator wheel = Attach(IFW_Model.IFW3, 'A', "3.10"))
            {
                using (IFW ifw = new IFW(wheel.Port))
                {
                    ifw.Connect();
                    // InSerialMode follows the enter and exit commands, so true here and false
                    // after Disconnect show that both were sent.
                    Assert.True(wheel.InSerialMode);
                    ifw.Disconnect();
                    Assert.False(wheel.InSerialMode);
                    Assert.False(ifw.Connected);
                    // The port takes only one opener at a time, so this opens only once the IFW has closed it.
                    using (SerialPort port = new SerialPort(wheel.Port, 19200))
                    {
                        port.Open();
                    }
                }

                // Not in a using block, so Dispose runs on a connected IFW with no Disconnect
                // before it, and must still send the exit command.
                IFW disposed = new IFW(wheel.Port);
                disposed.Connect();
                disposed.Dispose();
                Assert.True(disposed.Disposed);
                Assert.False(disposed.Connected);
                Assert.False(wheel.InSerialMode);
            }
        }

        /// <summary>Waits up to the given time for the idle poll, which runs without any call.</summary>
        private static void WaitFor(Func<bool> condition, int seconds)
        {
            // Checks every 100 ms, up to seconds times 10 tries, and stops early once the
            // condition holds. For example, 10 seconds allows up to 100 checks, followed by one
            // last assert.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void TheIdlePollReadsAFilterTurnedByHandAndDisconnectsAPulledCable()
        {
            using (WheelSimulator wheel = Attach(IFW_Model.IFW3, 'A', "3.10"))
            using (IFW ifw = new IFW(wheel.Port))
            {
                ifw.Connect();
                wheel.CurrentFilter = 4;
                // No call is made in between, so only the idle poll can bring in the 4.
                WaitFor(() => ifw.CurrentFilter == 4, 10);

                wheel.CablePulled = true;
                // With no answers coming, the idle poll must drop the connection, and it is given
                // up to 20 seconds to do so.
                WaitFor(() => !ifw.Connected, 20);
            }
        }
    }
}

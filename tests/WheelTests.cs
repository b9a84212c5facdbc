/*
 * Checks the IFW's moves, homing, centering offsets, filter names and FilterCount against
 * simulated wheels. Each test attaches its own simulator through ConnectionTests.Attach, which
 * shares one port counter with ConnectionTests, and gets an already connected IFW from Connect.
 * The test's using blocks dispose both. Failures are checked by the simulator's error code in the
 * message and by the state left on the wheel.
 */
using System;
using System.Threading.Tasks;
using Jalrobex.FilterWheels.IFW.Simulator;
using Xunit;

namespace Jalrobex.FilterWheels.IFW.Tests
{
    /// <summary>The jobs that change the wheel, and the helpers for callers; they run beside ConnectionTests.</summary>
    public class WheelTests
    {
        private static IFW Connect(WheelSimulator wheel)
        {
            IFW ifw = new IFW(wheel.Port);
            ifw.Connect();
            return ifw;
        }

        [Fact]
        public async Task GoToMovesTheWheel()
        {
            using (WheelSimulator wheel = ConnectionTests.Attach(IFW_Model.IFW3, 'A', "3.10"))
            using (IFW ifw = Connect(wheel))
            {
                await ifw.GoTo(3);
                Assert.Equal(3, ifw.CurrentFilter);
                await ifw.GoTo(5);
                Assert.Equal(5, ifw.CurrentFilter);
                // Read from the simulator as well, to show the move reached the wheel and not only
                // the IFW's own record.
                Assert.Equal(5, wheel.CurrentFilter);
            }
        }

        [Fact]
        public async Task GoToRefusesOutOfRangePositionsAndReportsAJam()
        {
            using (WheelSimulator wheel = ConnectionTests.Attach(IFW_Model.IFW3, 'A', "3.10"))
            using (IFW ifw = Connect(wheel))
            {
                // The library's own message, as it throws before anything is sent.
                Exception low = await Assert.ThrowsAnyAsync<Exception>(() => ifw.GoTo(0));
                // NumberOfFilters is 9 for wheel A of an IFW3, so 10 is the first slot past the
                // end.
                Exception high = await Assert.ThrowsAnyAsync<Exception>(() => ifw.GoTo(ifw.NumberOfFilters + 1));
                Assert.Contains("out of range", low.Message);
                Assert.Contains("out of range", high.Message);
                Assert.Equal(1, wheel.CurrentFilter);

                wheel.Jammed = true;
                // A jammed simulator answers moves with ER=4. The message must carry that code,
                // and the failed move leaves the wheel counted as not homed.
                Exception jam = await Assert.ThrowsAnyAsync<Exception>(() => ifw.GoTo(2));
                Assert.Contains("ER=4", jam.Message);
                Assert.False(ifw.IsHomed);
            }
        }

        [Fact]
        public async Task HomeNoticesAnotherWheelAndReportsAJam()
        {
            using (WheelSimulator wheel = ConnectionTests.Attach(IFW_Model.IFW, 'A', "2.05"))
            using (IFW ifw = Connect(wheel))
            {
                // Moving to 3 first means the 1 asserted after Home shows that homing reset the
                // filter. Swapping in wheel F, which has 8 slots on an IFW, checks that Home reads
                // the wheel's letter and names again.
                await ifw.GoTo(3);
                wheel.WheelID = 'F';
                await ifw.Home();
                Assert.Equal('F', ifw.WheelID);
                Assert.Equal(8, ifw.Names.Length);
                Assert.Equal(wheel.NamesOf('F'), ifw.Names);
                Assert.Equal(1, ifw.CurrentFilter);
                Assert.True(ifw.IsHomed);

                wheel.Jammed = true;
                // A jammed simulator answers homing with ER=1.
                Exception jam = await Assert.ThrowsAnyAsync<Exception>(() => ifw.Home());
                Assert.Contains("ER=1", jam.Message);
                Assert.False(ifw.IsHomed);
            }
        }

        [Fact]
        public void SetCenteringOffsetsSetsTheWheelsOffsetsInRange()
        {
            using (WheelSimulator wheel = ConnectionTests.Attach(IFW_Model.IFW, 'A', "2.05"))
            using (IFW ifw = Connect(wheel))
            {
                ifw.SetCenteringOffsets(5, 18);
                Assert.Equal(5, wheel.CWOffset);
                Assert.Equal(18, wheel.CCWOffset);
                Assert.Equal(5, ifw.CWCenteringOffset);
                Assert.Equal(18, ifw.CCWCenteringOffset);

                // 5 and 18 are accepted, 2 and 21 are not. Each bound is tried with the other
                // offset at 12, which is inside the range.
                Assert.Throws<ArgumentOutOfRangeException>(() => ifw.SetCenteringOffsets(2, 12));
                Assert.Throws<ArgumentOutOfRangeException>(() => ifw.SetCenteringOffsets(12, 21));
            }
        }

        [Fact]
        public async Task SetFilterNamesStoresValidNamesOnly()
        {
            using (WheelSimulator wheel = ConnectionTests.Attach(IFW_Model.IFW3, 'A', "3.10"))
            using (IFW ifw = Connect(wheel))
            {
                // Nine names for the nine slots, using '-', '#' and digits, none of them longer
                // than 8 characters.
                string[] names = { "RED", "GREEN", "BLUE", "LUM", "H-ALPHA", "OIII", "SII", "CLEAR", "DARK#1" };
                await ifw.SetFilterNames(IFW_Model.IFW3, 'A', names);
                Assert.Equal(names, wheel.NamesOf('A'));
                Assert.Equal(names, ifw.Names);

                // Each attempt is wrong in one way: eight names for nine slots, a name of nine
                // characters, lower case, or null. The clones keep these changes out of names,
                // which is what the wheel must still hold after every failed attempt.
                string[][] attempts = { names[..8], (string[])names.Clone(), (string[])names.Clone(), (string[])names.Clone() };
                attempts[1][0] = "NINECHARS";
                attempts[2][0] = "red";
                attempts[3][0] = null;
                foreach (string[] attempt in attempts)
                {
                    await Assert.ThrowsAnyAsync<Exception>(() => ifw.SetFilterNames(IFW_Model.IFW3, 'A', attempt));
                    Assert.Equal(names, wheel.NamesOf('A'));
                }
            }
        }

        [Fact]
        public void FilterCountGivesTheSlotsOfEachWheelOfEachModel()
        {
            Assert.Equal(new[] { 9, 9, 6, 6, 6, 5, 5, 5, 0, 0, 0, 0 }, Array.ConvertAll("ABCDEFGHIJKZ".ToCharArray(), id => IFW.FilterCount(id, IFW_Model.IFW3)));
            Assert.Equal(new[] { 5, 5, 5, 5, 5, 8, 8, 8, 7, 7, 7, 0 }, Array.ConvertAll("ABCDEFGHIJKZ".ToCharArray(), id => IFW.FilterCount(id, IFW_Model.IFW)));
            Assert.True(IFW.IsCharacterAllowed('#'));
            Assert.False(IFW.IsCharacterAllowed('a'));
        }
    }
}

/*
 * Drives a filter wheel over a serial port using short text commands. Each command goes through
 * WriteOut, which holds a lock, drops stale input and reads one reply line. Connect opens the port
 * and enters serial mode, then loads the wheel ID, firmware version, model, serial number, current
 * filter, names and centering offsets in that order, since later steps need earlier results.
 * Homing, moves and name changes run on thread pool tasks and report progress through IsHoming and
 * IsMoving. A timer re-reads the current filter after about five idle seconds, and repeated read
 * timeouts drop the connection.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Timers;
using System.Diagnostics;

namespace Jalrobex.FilterWheels.IFW
{
    /// <summary>
    /// Unknown is the value before Connect. It stays when the firmware is 2 or lower, until
    /// DetectModel decides from the length of the names reply.
    /// </summary>
    public enum IFW_Model
    {
        IFW,
        IFW3,
        Unknown
    }
    /// <summary>
    /// This class is used to control Jalrobex's Programmable Filter Wheel
    /// </summary>
    public class IFW : IDisposable
    {
        /// <summary>
        /// Default read timeout in milliseconds for every command except moves, homing and name
        /// storage, which pass longer values to WriteOut.
        /// </summary>
        private const int TIMEOUT = 500;

        /// <summary>
        /// Offsets written to the wheel when the ones it reports fall outside 3 to 20, and used as
        /// they are on models that are not asked for offsets.
        /// </summary>
        private const int DefaultCWCenteringOffset = 12;

        private const int DefaultCCWCenteringOffset = 12;

        /// <summary>
        /// Valid wheel letters A to K; replies from the ID query and from homing are checked
        /// against this set.
        /// </summary>
        private const string WheelIDs = "ABCDEFGHIJK";

        /// <summary>
        /// Serializes WriteOut so the caller's thread, task threads and timer ticks never
        /// interleave one command with another's reply.
        /// </summary>
        internal object _lock_OBJ = new object();

        internal SerialPort Port;

        /// <summary>
        /// True only during a WriteOut exchange; the timer reads it so an exchange in progress is
        /// not treated as idle time.
        /// </summary>
        private bool ComInProgress = false;

        /// <summary>
        /// Raw flag set once the wheel acknowledges serial mode and cleared on disconnect or
        /// failure; callers read it through Connected.
        /// </summary>
        private bool __connected = false;
        /// <summary>
        /// Ticks every second while connected and drives the idle polling in OnTimedEvent.
        /// </summary>
        private Timer ConnectionTimer{ get; } = new Timer(1000) { AutoReset = false};

        /// <summary>
        /// Measures time since the last successful reply or busy tick; WriteOut and OnTimedEvent
        /// both restart it.
        /// </summary>
        private Stopwatch StopWatch { get; } = new Stopwatch();

        /// <summary>
        /// While a command, move or homing is under way the stopwatch is reset, so the current
        /// filter is re-read only after more than 5000 ms with none of these and no successful
        /// reply. That read restarts the stopwatch itself, so an idle wheel is polled about every
        /// five to six seconds. Failures are swallowed here, but their timeouts still count toward
        /// WriteOut's disconnect threshold.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                if(Connected)
                {
                    if(ComInProgress || IsMoving || IsHoming )
                    {
                        StopWatch.Restart();
                    }

                    if(StopWatch.ElapsedMilliseconds > 5000)
                    {
                        LoadCurrentFilter();


                    }
                }
            }
            catch
            {

            }
            finally
            {
                // The timer is one-shot (AutoReset = false) and re-armed here even after an
                // exception, so ticks never overlap and polling survives a failed read. Once
                // disconnected it is left stopped; Connect starts it again.
                if(Connected)
                {
                    ConnectionTimer.Start();
                }
            }
        }

        /// <summary>
        /// Consecutive read timeouts; any successful reply resets it to zero.
        /// </summary>
        private int TimeoutCounter { get; set; }
        /// <summary>
        /// Indicates that this object has already been disposed
        /// </summary>
        public bool Disposed { get; private set; } = false;

        /// <summary>
        /// Gets value indicating that the IFW is connected.
        /// </summary>
        public bool Connected
        {
            get
            {
                if(__connected)
                {
                    // A null or closed port counts as disconnected even when the flag is still
                    // set.
                    return Port?.IsOpen ?? false;
                }
                return false;
            }
            private set
            {
                __connected = value;
            }
        }
        /// <summary>
        /// Gets value indicating that the Filter Wheel is preforming its homing procedure
        /// </summary>
        public bool IsHoming { get; private set; } = false;

        /// <summary>
        /// Gets value indicating that the filter wheel is currently in motion
        /// </summary>
        public bool IsMoving { get; private set; } = false;

        /// <summary>
        /// Gets value indicating that the Wheel has been Homed
        /// </summary>
        public bool IsHomed { get; private set; } = true;

        /// <summary>
        /// String Representation of the Filter Wheels Serial Number
        /// </summary>
        public string SerialNumber { get; private set; } = "****";

        /// <summary>
        /// Gets value indicating the currently installed filter
        /// </summary>
        public int CurrentFilter { get; private set; } = 0;

        /// <summary>
        /// Floating point value indicating the version of the current firmware running on the filter wheel
        /// </summary>
        public double FirmwareVersion { get; private set; } = 0;

        /// <summary>
        /// String Array of the configured Filter names on the filter wheel
        /// </summary>
        public string[] Names { get; private set; } = new string[] { string.Empty };

        /// <summary>
        /// Port name checked against SerialPort.GetPortNames before opening; only the constructor
        /// sets it.
        /// </summary>
        private string COMPort { get; set; } = "COM1";

        /// <summary>
        /// Set during Connect from the firmware version or, failing that, from the names reply
        /// length; together with WheelID it fixes the filter count.
        /// </summary>
        public IFW_Model Model { get; private set; } = IFW_Model.Unknown;

        /// <summary>
        /// Wheel letter read at connect and updated by a homing reply; 'A' until then.
        /// </summary>
        public char WheelID { get; private set; } = 'A';
 

        /// <summary>
        /// Instantiate New IFW
        /// </summary>

        public IFW(string port)
        {
            COMPort = port;

            // The handler is attached only here and Connect only starts the timer, so reconnecting
            // adds no extra handlers.
            ConnectionTimer.Elapsed += OnTimedEvent;
        }

        /// <summary>
        /// Connect to the IFW
        /// </summary>
        public void Connect()
        {
            // A timeout anywhere in the connect sequence is rethrown with a readable message.
            // Every failure closes the port so that a later Connect can reopen the same SerialPort
            // object.
            try
            {
                ConnectSerial();
            }
            catch(System.TimeoutException)
            {
                Port?.Close();
                throw new System.TimeoutException("Timed out connecting to the IFW. This could mean that the COM Port is wrong, a cable is loose or the IFW is currently unavailable.");
            }
            catch
            {
                Port?.Close();
                throw;
            }
        }

        /// <summary>
        /// Disconnect the IFW
        /// </summary>
        public void Disconnect()
        {
            // The timer is stopped and the flag cleared before the exit command. This keeps a poll
            // from starting during shutdown, and it keeps a timeout in WriteOut from calling
            // Disconnect again, because that path needs Connected.
            ConnectionTimer.Stop();
            Connected = false;

            if (Port != null && Port.IsOpen)
            {
                try
                {
                    // Errors from the exit command are ignored so the port is still closed below.
                    WriteOut(Commands.ExitSerial, TIMEOUT);
                }
                catch
                {

                }

                // The SerialPort object is kept so Connect can reopen it; Dispose releases it.
                Port.Close();
            }
        }

        /// <summary>
        /// Sends one command and returns the next line read, without its newline, waiting up to
        /// Timeout milliseconds; the lock makes the write and the read one unit.
        /// </summary>
        private string WriteOut(string Command, int Timeout = TIMEOUT)
        {
            lock (_lock_OBJ)
            {
                try
                {
                    ComInProgress = true;
                    Port.ReadTimeout = Timeout;
                    // Bytes left from an earlier late or unread reply are dropped, so the read
                    // below sees only the answer to this command.
                    Port.DiscardInBuffer();
                    Port.DiscardOutBuffer();
                    Port.Write(Command);
                    string result = Port.ReadLine();
                    // A reply shows the link works, so the timeout count and the idle stopwatch
                    // both restart.
                    TimeoutCounter = 0;

                    StopWatch.Restart();
                    return result;

                }
                catch(System.InvalidOperationException ex)
                {
                    // A closed port marks the object disconnected, so later calls fail at
                    // AssertConnected.
                    if(ex.Message == "The port is closed.")
                    {
                        Connected = false;
                    }
                    throw;
                }
                catch (System.TimeoutException)
                {
                    // The post-increment compares the old count. Timeouts one to four only
                    // rethrow; the fifth in a row, with the counter at 4, disconnects. Connected
                    // is checked so that if the exit command sent by Disconnect also times out,
                    // Disconnect is not called again.
                    if (TimeoutCounter++ > 3 && Connected)
                    {
                        try
                        {
                            Disconnect();
                        }
                        catch
                        {

                        }
                    }

                    throw;
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Cleared even on failure so the idle timer can go back to polling.
                    ComInProgress = false;
                }
            }
        }

        /// <summary>
        /// Does nothing if already connected. If the wheel answers the entry command with anything
        /// other than "!", the method returns without an exception and Connected stays false.
        /// </summary>
        private void ConnectSerial()
        {
            try
            {

                if (!Connected)
                {

                    if (!SerialPort.GetPortNames().Contains(COMPort))
                    {
                        throw new Exception(COMPort + " was not found in the current System COM Ports");
                    }
                    if (Port is null)
                    {
                        // Created once at 19200 baud; later connects reuse this object.
                        Port = new SerialPort(COMPort, 19200) { ReadTimeout = TIMEOUT };
                    }

                    if (!Port.IsOpen)
                    {
                        Port.Open();
                    }

                    if (WriteOut(Commands.EnterSerial, TIMEOUT) == "!")
                    {
                        Connected = true;
                        // Reset so a reconnect detects the model again instead of keeping the old
                        // one.
                        Model = IFW_Model.Unknown;
                        StopWatch.Start();

                        // Order matters: the version decides the model, the model gates the serial
                        // number and offset queries, and the model plus the wheel ID give the
                        // filter count that LoadFilterNames needs.
                        LoadWheelID();
                        LoadFirmwareVersion();
                        // For example, 3.2 gives IFW3 and both 2.05 and 4.1 give IFW, while 2.0 or
                        // the 1.0 fallback leaves Unknown for DetectModel to settle from the names
                        // reply.
                        if(FirmwareVersion >= 3 && FirmwareVersion < 4)
                        {
                            Model = IFW_Model.IFW3;
                        }else if(FirmwareVersion > 2)
                        {
                            Model = IFW_Model.IFW;
                        }
                        GetSerialNumber();
                        LoadCurrentFilter();
                        LoadFilterNames();
                        LoadCenteringOffsets();
                        // Polling starts only after the whole load sequence succeeds; any
                        // exception that reaches the catch below clears the flag.
                        ConnectionTimer.Start();
                    }

                }
            }
            catch
            {
                Connected = false;
                throw;
            }
        }

        /// <summary>
        /// Set on the first attempt to write default offsets and never cleared, so invalid offsets
        /// are rewritten at most once per object. It also ends the mutual calls between
        /// LoadCenteringOffsets and SetCenteringOffsets.
        /// </summary>
        private bool SetCentering { get; set; } = false;

        /// <summary>
        /// Queries offsets only on the IFW model with firmware above 2.03; every other case gets
        /// the defaults without asking the wheel.
        /// </summary>
        private void LoadCenteringOffsets()
        {
            if (Model == IFW_Model.IFW && FirmwareVersion > 2.03)
            {
                AssertConnected();
                string result = WriteOut(Commands.GetCenteringOffsets, TIMEOUT);
                AssertNoError(result);
                // The reply is split on double spaces into pieces holding fields such as CW=12 and
                // CCW=12. A field whose number does not parse leaves the old value in place.
                foreach(string s in result.Split(new string[] { "  " }, StringSplitOptions.None))
                {
                    // CCW= must be tested first because every CCW= field also contains CW=; in the
                    // other order the counterclockwise value would land in CWCenteringOffset.
                    if(s.Contains("CCW="))
                    {
                        if(int.TryParse(s.Split('=')[1], out int i))
                        {
                            CCWCenteringOffset = i;
                        }
                    }
                    else if(s.Contains("CW="))
                    {
                        if(int.TryParse(s.Split('=')[1], out int j))
                        {
                            CWCenteringOffset = j;
                        }
                    }
                }


                // For example, a reported CW of 0 with a CCW of 12 fails the 3 to 20 check, so 12
                // and 12 are written and SetCenteringOffsets then calls back here to read them
                // again.
                if((!IsOffsetValid(CWCenteringOffset) || !IsOffsetValid(CCWCenteringOffset)) && !SetCentering)
                { 
                    SetCentering = true;
                    SetCenteringOffsets(DefaultCWCenteringOffset, DefaultCCWCenteringOffset);
                }
            }
            else
            {
                CWCenteringOffset = DefaultCWCenteringOffset;
                CCWCenteringOffset = DefaultCCWCenteringOffset;
            }
        }

        /// <summary>
        /// Asks for the serial number only on IFW firmware above 2.02 or IFW3 firmware above 2.03.
        /// An Unknown model, or a reply containing ER, keeps the previous value, which starts as
        /// ****.
        /// </summary>
        private void GetSerialNumber()
        {
            AssertConnected();
            if(Model == IFW_Model.IFW)
            {
                if(FirmwareVersion > 2.02)
                {
                    string result = WriteOut(Commands.GetSerialNumber, TIMEOUT);
                    if (!result.Contains("ER"))
                    {
                        SerialNumber = result;
                    }
                }
            }
            else if(Model == IFW_Model.IFW3)
            {
                if(FirmwareVersion > 2.03)
                {
                    string result = WriteOut(Commands.GetSerialNumber, TIMEOUT);
                    if (!result.Contains("ER"))
                    {
                        SerialNumber = result;
                    }

                }
            }
        }

        private void LoadWheelID()
        {
            AssertConnected();
            string result = WriteOut(Commands.GetCurrentWheel, TIMEOUT);
            AssertNoError(result);

            // The first non-whitespace character is taken as the wheel letter; First throws on a
            // reply that is empty or all whitespace.
            char c = result.Where(x => !char.IsWhiteSpace(x)).First();
            if(WheelIDs.Contains(c))
            {
                WheelID = c;
                return;
            }
            throw new Exception("Received error " + result + " from device");
        }

        private void LoadFirmwareVersion()
        {
            AssertConnected();
            try
            {
                string result = WriteOut(Commands.GetVersion, TIMEOUT);

                // The version is expected as the second space-separated word; a missing word
                // throws and is caught below, a word that does not parse leaves the old value.
                // The wheel writes a dot whatever the PC's culture, so it is read invariantly.
                if (double.TryParse(result.Split(' ')[1].Trim(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double version))
                {
                    FirmwareVersion = version;
                }
            }
            catch
            {
                // Any failure, a timeout included, falls back to 1.0, which leaves the model
                // Unknown in ConnectSerial.
                FirmwareVersion = 1.0;
            }
        }

        /// <summary>
        /// The reply must parse as a whole integer, otherwise the exception carries the raw reply.
        /// A successful read also restarts the idle stopwatch through WriteOut.
        /// </summary>
        private void LoadCurrentFilter()
        {
            AssertConnected();
            string result = WriteOut(Commands.GetCurrentFilter, TIMEOUT);
            AssertNoError(result);

            if(int.TryParse(result, out int filter))
            {
                CurrentFilter = filter;
                return;
            }
            throw new Exception("Failed to read current filter. Received " + result + ".");

        }

        /// <summary>
        /// Reads all names in one reply made of fixed 8-character fields and replaces Names;
        /// characters after the last expected field are ignored.
        /// </summary>
        private void LoadFilterNames()
        {
            AssertConnected();
            string result = WriteOut(Commands.ReportNames, TIMEOUT);

            System.Collections.Generic.List<string> Names = new System.Collections.Generic.List<string>();

            // An Unknown model is settled from the reply length before NumberOfFilters is used
            // below.
            if(Model == IFW_Model.Unknown)
            {
                DetectModel(result.Length);
            }

            // For example, IFW wheel 'F' has 8 filters, so at least 64 characters are needed. With
            // a filter count of 0 the check passes and Names becomes empty.
            if(result.Length < 8 * NumberOfFilters)
            {
                throw new Exception("Received incorrect number of characters while reading names from wheel.");
            }

            for(int i = 0; i < NumberOfFilters; i++)
            {
                // Field i starts at i*8, so the third filter's name is characters 16 to 23;
                // padding spaces are trimmed.
                Names.Add(result.Substring(i * 8, 8).Trim());
            }

            this.Names = Names.ToArray();
        }

        private void DetectModel(int length)
        {           
                switch (WheelID)
                {
                    case 'A':
                    case 'B':
                    case 'C':
                    case 'D':
                    case 'E':
                        if(length > 42)
                        {
                            Model = IFW_Model.IFW3;
                        }else
                        {
                            Model = IFW_Model.IFW;
                        }
                        break;
                    case 'F':
                    case 'G':
                    case 'H':
                        if (length > 42)
                        {
                            Model = IFW_Model.IFW;
                        }
                        else
                        {
                            Model = IFW_Model.IFW3;
                        }
                        break;
                    case 'I':
                    case 'J':
                    case 'K':
                        Model = IFW_Model.IFW;
                        break;
                    default:
                        Model = IFW_Model.Unknown;
                        break;
                }            
        }

        /// <summary>
        /// Begin Homing Operation of the IFW
        /// </summary>
        /// <exception cref="Exception"></exception>
        public async Task Home()
        {
            // The connection is checked on the caller's thread before the task starts; the
            // exchange then blocks a pool thread for up to the homing timeout.
            AssertConnected();

            await Task.Run(() => { HomingProcedure(); });
        }

        private void HomingProcedure()
        {
            try
            {
                IsHoming = true;
                // IsHomed stays false for the whole run and becomes true only after the reply, the
                // ID and the names have all been handled.
                IsHomed = false;
                //home command can sometimes take up to 30 seconds
                int tOut = 30000;
                if(FirmwareVersion >= 4.0)
                {
                    tOut = 7000;
                }
                string result = WriteOut(Commands.HomeWheel, tOut);
                AssertNoError(result);

                // The reply's first character names the fitted wheel. Names are reloaded next
                // because a new ID can change the filter count and the names.
                if(WheelIDs.Contains(result[0]))
                {
                    WheelID = result[0];
                }
                LoadFilterNames();
                // After homing the wheel is taken to be at filter 1; the wheel is not asked.
                CurrentFilter = 1;
                IsHomed = true;
            }
            catch
            {
                throw;
            }
            finally
            {
                IsHoming = false;
                // Restores the default read timeout after the long homing read; WriteOut also sets
                // its own timeout on each call.
                Port.ReadTimeout = TIMEOUT;
            }
        }

        /// <summary>        
        /// Change the current filter in the IFW
        /// </summary>
        /// <param name="position"></param>
        public async Task GoTo(int position)
        {
            AssertConnected();
            // Checked against the current wheel's filter count before anything is sent.
            AssertInRange(position);

            // A request made while a move is under way is dropped silently, and the returned task
            // completes without moving.
            if (IsMoving)
            {
                return;
            }

            await Task.Run(() => { GoToProcedure(position); });
        }

        /// <summary>
        /// Both offsets must lie in 3 to 20 and are sent as two zero-padded digits each, so 5 and
        /// 12 give WC0512. The values are then read back through LoadCenteringOffsets, which
        /// queries only IFW firmware above 2.03; on other models the properties become the
        /// defaults, not the values sent.
        /// </summary>
        public void SetCenteringOffsets(int CW, int CCW)
        {
            AssertConnected();
            AssertOffsetInRange(CW);
            AssertOffsetInRange(CCW);

            string modCW = CW.ToString().PadLeft(2, '0');
            string modCCW = CCW.ToString().PadLeft(2, '0');
            string command = string.Format(Commands.CenterWheel, modCW, modCCW);
            string result = WriteOut(command, TIMEOUT);

            AssertNoError(result);

            LoadCenteringOffsets();
        }

        /// <summary>
        /// Inclusive range: 3 and 20 pass, 2 and 21 fail.
        /// </summary>
        private bool IsOffsetValid(int offset)
        {
            if (offset < 3 || offset > 20)
            {
                return false;
            }

            return true;
        }

        private void AssertOffsetInRange(int offset)
        {
            if(!IsOffsetValid(offset))
            {
                throw new ArgumentOutOfRangeException("Offset must be between  3 and 20");
            }
        }
        private void GoToProcedure(int position)
        {
            try
            {
                IsMoving = true;
                //move command can take up to 30 seconds
                int tOut = 30000;
                if(FirmwareVersion >= 4.0)
                {
                    tOut = 3000;
                }
                // The position is put into the move command, so 3 gives WGxxx3. The reply is
                // awaited for up to 30000 ms, or 3000 ms on firmware 4.0 and later.
                string result = WriteOut(string.Format(Commands.GoToPosition, position), tOut);
                AssertNoError(result);

                // A reply containing * counts as success, and the filter is then read back from
                // the wheel rather than assumed to be the one requested.
                if (result.Contains('*'))
                {
                    //moved sucessfully
                    LoadCurrentFilter();
                    return;
                }
                else
                {
                    throw new Exception("Move failed, did not receive correct response. Received " + result);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Cleared even on failure so the next GoTo is not ignored.
                IsMoving = false;
            }
        }

        /// <summary>
        /// Model and ID come from the caller, not from the connected wheel. Names are checked and
        /// written on the caller's thread; only then does a pool task wait 2.5 s, home the wheel
        /// and reload the names. Home().Wait() wraps homing errors in an AggregateException.
        /// </summary>
        public async Task SetFilterNames(IFW_Model model, char ID, string[] Names)
        {
            AssertConnected();
            try
            {
                SetFilterName(model, ID, Names);
                await Task.Run(() => 
                {
                    System.Threading.Thread.Sleep(2500);
                    Home().Wait();
                    LoadFilterNames();
                });
            }
            catch
            {
                throw;
            }
        }

        private void SetFilterName(IFW_Model model, char ID, string[] Names)
        {
            if(Names == null)
            {
                throw new Exception("Names must not be null");
            }

            // Exactly one name per filter is required: IFW wheel 'A' needs 5 names and IFW3 wheel
            // 'A' needs 9.
            if(Names.Length != FilterCount(ID, model))
            {
                throw new Exception(string.Format("You must specify the correct number of names {0} for this model.", FilterCount(ID,model)));
            }

            string cmd = string.Empty;

            foreach(string Name in Names)
            {
                if(Name == null)
                {
                    throw new Exception("Names must not be null");
                }

                if(Name.Length > 8)
                {
                    throw new Exception("Names must be less then 8 characters");
                }

                // Only uppercase letters, digits, space and =.#/- are allowed, so lowercase names
                // are rejected rather than converted.
                if(Name.Any(c => IsCharacterAllowed(c) is false))
                {
                    throw new Exception("Names may only contain the following characters:  0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ=.#/-");
                }
                // Each name is padded to an 8-character field, so five names make a 40-character
                // block, the same layout LoadFilterNames reads back.
                cmd += Name.PadRight(8, ' ');
            }

            if(cmd.Length != FilterCount(ID, model) * 8)
            {
                throw new Exception("Error storing names to wheel. Incorrect string length");
            }

            // The wheel ID fills the placeholder and the name block follows the *, so ID 'B' with
            // five names sends WLxxxB* followed by 40 characters. The reply must contain ! to
            // count as stored.
            string result = WriteOut(string.Format(Commands.SetFilterNames, ID) + cmd, 2000);

            AssertNoError(result);

            if(!result.Contains('!'))
            {
                throw new Exception("Error Storing names to wheel, device did not respond");
            }
        }


        /// <summary>
        /// Checks that the input characterw is allowed to be displayed on the IFW
        /// </summary>
        /// <param name="c"></param>
        /// <returns>True if the character is allowed, false otherwise</returns>
        public static bool IsCharacterAllowed(char c)
        {
            // Case-sensitive membership test against the allowed set.
            return IFWStrings.AllowedCharacters.Contains(c);
        }

        /// <summary>
        /// Recomputed on every read from the current WheelID and Model, so it changes after homing
        /// or model detection; it is 0 for a pair neither table lists.
        /// </summary>
        public int NumberOfFilters => FilterCount(WheelID,Model);

        public int CWCenteringOffset { get; private set; }

        public int CCWCenteringOffset { get; private set; }

        //The number of filters in each wheel specified by ID as well as the model of IFW being used.
        public static int FilterCount(char wheelID, IFW_Model model)
        {		
            if(model == IFW_Model.IFW3)
            {
                switch (wheelID)
                {
                    case 'A':
                    case 'B':
                        return 9;
                    case 'C':
                    case 'D':
                    case 'E':
                        return 6;
                    case 'F':
                    case 'G':
                    case 'H':
                        return 5;
                    default:
                        return 0;
                }
            }
            else
            {
                switch (wheelID)
                {
                    case 'A':
                    case 'B':
                    case 'C':
                    case 'D':
                    case 'E':
                        return 5;
                    case 'F':
                    case 'G':
                    case 'H':
                        return 8;
                    case 'I':
                    case 'J':
                    case 'K':
                        return 7;
                    default:
                        return 0;
                }
            }
        }

        private void AssertConnected()
        {
            if(!Connected)
            {
                throw new Exception("Not connected to IFW");
            }
        }

        private void AssertInRange(int position)
        {
            // Positions are 1-based; when NumberOfFilters is 0, every position is rejected.
            if(position < 1 || position > NumberOfFilters)
            {
                throw new Exception(string.Format("{0} is out of range. It must be between 1 and {1}", position,NumberOfFilters));
            }
        }

        private void AssertNoError(string message)
        {
            // Only replies containing ER= are errors. Codes 1, 4 and 6 also clear IsHomed because
            // they report failed homing or positioning, and any unlisted code gets a generic
            // message.
            if(message.Contains("ER="))
            {
                switch(message)
                {
                    case "ER=1":
                        IsHomed = false;
                        throw new Exception(message + " received. Exceeded 2600 steps while homing. The wheel may be stuck or slipping.");
                    case "ER=2":
                        throw new Exception(message + " received. SBIG pulse is not in specification.");
                    case "ER=3":
                        throw new Exception(message + " received. Invalid Wheel ID.");
                    case "ER=4":
                        IsHomed = false;
                        throw new Exception(message + " received. The Wheel failed to reach a position. The wheel may be stuck or slipping.");
                    case "ER=5":
                        throw new Exception(message + " received. Invalid position requested.");
                    case "ER=6":
                        IsHomed = false;
                        throw new Exception(message + " received. The Wheel failed to reach a position. The wheel may be stuck or slipping.");
                    case "ER=7":
                        throw new Exception(message + " received. Invalid position requested for this wheel.");
                    default:
                        throw new Exception("Error code " + message + " received.");
                }
            }
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // The Disposed guard turns repeated calls into no-ops.
            if (Disposed == false)
            {
                if (disposing)
                {
                    try
                    {
                        // Disconnect errors are swallowed so the port and the timer are still
                        // released.
                        if (Connected)
                        {
                            Disconnect();
                        }
                    }
                    catch
                    {

                    }

                    try
                    {
                        Port?.Dispose();
                    }
                    catch
                    {

                    }
                    // With Port null, Connected reports false from here on, because its getter
                    // tests Port for null.
                    Port = null;
                    ConnectionTimer.Dispose();
                }
                Disposed = true;

            }
        }

        /// <summary>
        /// Public implementation of <see cref="Dispose()"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that this object needs no finalization.
            GC.SuppressFinalize(this);
        }
    }
}

using System;
using System.Threading.Tasks;
using PCSC;
using RenreZo.NFCReader;
using RenreZo.ValueConverters;
using PCSC.Iso7816;

namespace RenreZo.Controller
{
    /// <summary>
    /// This class allows direct control of the ACR1252 LED and Buzzer functionality - this is much more advanced than just allowing control over standard Card events
    /// </summary>
    public class LEDAndBuzzerController : IDisposable
    {

        /// <summary>
        /// The ioctl_ccid_escape control code used to send commands directly to the card reader
        /// </summary>
        private const int IOCTL_CCID_ESCAPE = 0x3136B0;

        /// <summary>
        /// References the existing shared reader wrapper (only used from within a monitoringController)
        /// </summary>
        private readonly NFCReaderWrapper _sharedReader;


        /// <summary>
        /// The reader that this will communicate on
        /// </summary>
        private readonly SCardReader _reader;

        /// <summary>
        /// Reference to parent object's Logger
        /// </summary>
        private readonly Logger _logger;


        /// <summary>
        /// True if it created its own automatic temporary NFCReaderWrapper
        /// </summary>
        private readonly bool _disposeWrapper;


        /// <summary>
        /// True if it should restart monitoring if it needs to temporarily stop it during the control command
        /// </summary>
        private readonly bool _restartMonitoringOnDispose;



        /// <summary>
        /// Constructor that creates the Reader object within it, using the NFCReader Wrapper
        /// </summary>
        /// <param name="currentlyMonitoring">If true it will temporarily stop monitoring until complete regardless, then restart it when disposed</param>
        public LEDAndBuzzerController(bool currentlyMonitoring, string readerName)
        {
            // The logger comes from shared controller state, so ControllerData must be set up
            // before this constructor runs.
            _logger = ControllerData.Logger;
            _sharedReader = new NFCReaderWrapper(readerName);
            _reader = _sharedReader.Reader;
            _disposeWrapper = true;
            // Monitoring is stopped before Connect because the direct-mode connection below is
            // made while the reader may otherwise be held by the monitor.
            if (currentlyMonitoring)
            {
                _logger.AddReaderEvent("Stopping monitoring reader while perform direct reader control command", "Set Buzzer/LED", true);
                ControllerData.MainController.StopMonitoring();
            }
            // Recorded whether or not Connect succeeds, so Dispose restarts monitoring even after
            // a failed connection.
            _restartMonitoringOnDispose = currentlyMonitoring;
            // Direct share mode with an unset protocol talks to the reader itself rather than to a
            // card, so it works with no card on the reader.
            SCardError connectResponse = _reader.Connect(_sharedReader.ReaderName, SCardShareMode.Direct, SCardProtocol.Unset);
            // A failed connection is only logged; the object is still built and later Control
            // calls on it will fail.
            if(connectResponse != SCardError.Success)
            {
                _logger.AddReaderEvent("Error while trying to connect to reader to perform LED/Buzzer command - " + connectResponse.ToString(), "Set Buzzer/LED", true);
            }
        }

        /// <summary>
        /// Constructor that uses the passed in reader wrapper to connect to the reader (shared)
        /// </summary>
        public LEDAndBuzzerController(NFCReaderWrapper readerWrapper, Logger logger)
        {
            // This wrapper belongs to the caller and is never disposed here, and monitoring is
            // neither stopped nor restarted.
            _sharedReader = readerWrapper;
            _reader = _sharedReader.Reader;
            _logger = logger;
            _disposeWrapper = false;
            _restartMonitoringOnDispose = false;
            SCardError connectResponse = _reader.Connect(_sharedReader.ReaderName, SCardShareMode.Direct, SCardProtocol.Unset);
            // A sharing violation is expected here because monitoring already holds the reader, so
            // it is not logged as an error.
            if (connectResponse != SCardError.Success && connectResponse != SCardError.SharingViolation)
            {
                _logger.AddReaderEvent("Error while trying to connect to reader (in shared mode while monitoring) to perform LED/Buzzer command - " + connectResponse.ToString(), "Set Buzzer/LED", true);
            }
        }


        #region helper functions


        /// <summary>
        /// This function checks to see if we think that a contact ACR1252 0 reader is in fact an ACR1252 0 absent its driver
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns>True ONLY if we are sure it is a used with the driver</returns>
        public static bool IsACR1252ReaderFamilyWithDriver(string readerName)
        {
            // Only this exact reader name counts; any other name, including null, gives false.
            if (readerName == "ACS ACR1252 CL Reader PICC 0")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This function figures out the correct returned ImageName from the readerEnumString, given knowledge of what readers are supported
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="isSupportedReader"></param>
        /// <returns>One of the three possible ImageName corresponding to the reader or Default if it is unknown</returns>
        public static ReaderTypeImageEnum GetSimpleReaderType(string readerName, bool isSupportedReader)
        {
            // Null, blank or unsupported readers always get the Default image, whatever the name.
            if (string.IsNullOrWhiteSpace(readerName) || !isSupportedReader)
            {
                return ReaderTypeImageEnum.Default;
            }

            // Both of these exact names map to Black; every other supported name falls through to
            // White.
            if (readerName == "ACS ACR1252 CL Reader PICC 0" || readerName == "ACS ACR1252 Reader 0")
            {
                return ReaderTypeImageEnum.Black;
            }
            return ReaderTypeImageEnum.White;
        }

        #endregion helper functions




        #region High level LED and buzzer control functions

        /// <summary>
        /// This function gets the current LED and Buzzer behaviour and compares it to the factory default
        /// </summary>
        /// <returns>True if it is the same as the factory default, false if different</returns>
        public bool IsACR1252BuzzerBehaviourDefault()
        {
            try
            {
                // An exception from the read, including an unexpected response class, is caught
                // below and logged.
                byte response = GetReadLEDAndBuzzerBehaviourResponse();
                // Either 127 or 111 counts as the factory setting. 127 is 0x7F (the low seven bits
                // set) and 111 is 0x6F (the same without 0x10).
                bool legacy = (response == 127 || response == 111);
                string additional = "";
                if (legacy)
                {
                    additional = ", which is the factory default";
                }
                _logger.AddReaderEvent("The ACR1252 Buzzer/LED behaviour is set to 0x" + response.ToString("X") + " ("+response.ToString()+"d)"+additional, "Set Buzzer/LED",true);
                return legacy;
            }
            catch(Exception ex)
            {
                _logger.AddReaderEvent("Something went wrong when trying to read the ACR1252 Buzzer/LED behaviour - " + ex.Message, "Set Buzzer/LED", true);
            }
            // On any failure this reports true, so a reader that cannot be read is treated as
            // being on the factory default.
            return true;
        }

        /// <summary>
        /// Functionality to switch the behaviour of the ACR1252 Buzzer and LED status messages
        /// Switching this OFF allows us to take control with other commands
        /// </summary>
        /// <param name="setToNewDalvidexBehaviour">If true, switches to new style RenreZo behaviour, if false does the opposite</param>
        public void SetACR1252BuzzerAndLEDBehaviour(bool setToNewDalvidexBehaviour)
        {
            byte prepareLEDAndBuzzerBehaviour;
            if (setToNewDalvidexBehaviour)
            {
                // Gives 0x88: only the insert beep bit 0x08 and the red bit 0x80 are set.
                prepareLEDAndBuzzerBehaviour = PrepareLEDAndBuzzerBehaviour(false, false, false, true, false, false, false, true);
            }
            else
            {
                // Gives 0x7F, the low seven bits, which IsACR1252BuzzerBehaviourDefault treats as
                // the factory default.
                prepareLEDAndBuzzerBehaviour = PrepareLEDAndBuzzerBehaviour(true, true, true, true, true, true, true, false);
            }
            try
            {
                byte[] response = GetSetLEDAndBuzzerBehaviourResponse(prepareLEDAndBuzzerBehaviour);
                // The reader echoes the applied behaviour byte at index 5, and that echo is how
                // success is confirmed.
                if (response[5] == prepareLEDAndBuzzerBehaviour)
                {
                    string message = (setToNewDalvidexBehaviour) ? "disabled" : "re-enabled";
                    _logger.AddReaderEvent("ACR1252 Buzzer and LEDs " + message, "Set Buzzer/LED", true);
                }
                else
                {
                    _logger.AddReaderEvent("Something went wrong when setting ACR1252 Buzzer/LED behaviour - response does not match command", "Set Buzzer/LED", true);
                }
            }
            catch(Exception ex)
            {
                _logger.AddReaderEvent("Something went wrong when setting ACR1252 Buzzer/LED behaviour - " + ex.Message, "Set Buzzer/LED", true);

            }
        }

        /// <summary>
        /// This method simply turns the two LEDs on or off based on the red and green input parameters
        /// </summary>
        /// <param name="red">If true the Red LED will be ON, else it will be OFF</param>
        /// <param name="green">If true the Green LED will be ON, else it will be OFF</param>
        public void DirectLEDControl(bool red, bool green)
        {
            byte ledByte = PrepareLEDStatus(red, green);
            try
            {
                // Only InvalidOperationException is caught, so any other exception from Control
                // reaches the caller.
                GetSetLEDStatusControlResponse(ledByte);
            }
            catch (InvalidOperationException ex)
            {
                _logger.AddReaderEvent("Something went wrong when trying to set LED colour directly - " + ex.Message, "Set Buzzer/LED", true);
            }
        }

        /// <summary>
        /// This initial function initiates the distinctive characteristic of our warning visuals -
        /// First the red LED lights
        /// Then the buzzer goes on once which takes precessor time
        /// Returns as soon as it can, within +-5ms of asynchronous propogation
        /// The returning function must be passed to the ContinueLEDAndBuzzerWarning function to continue the pattern
        /// expect and allow for a subsequent delay before the ContinueLEDAndBuzzerWarning is called
        /// </summary>
        public void InitialLEDAndBuzzerWarning()
        {
            // The buzzer duration is in 10 ms units, so 2 gives a 20 ms beep.
            byte buzzerDuration = 2;
            DirectLEDControl(true, false);
            // Unlike DirectLEDControl, nothing here catches exceptions from the buzzer call.
            GetBuzzerControlResponse(buzzerDuration);
        }

        /// <summary>
        /// This next function continues the warning begun with InitialLEDAndBuzzerWarning
        /// </summary>
        /// <param name="finalRed">The final on/off state of the Red LED after the warning pattern</param>
        /// <param name="finalGreen">The final on/off state of the Green LED after the warning pattern</param>
        public async Task ContinueLEDAndBuzzerWarning(bool finalRed, bool finalGreen)
        {
            byte buzzerDuration = 2;
            // Two more 20 ms beeps, each 60 ms after the previous call, so with the initial one
            // the warning gives three beeps.
            for(int i = 0; i < 2; i++)
            {
                // ConfigureAwait(false) means the rest of the method may run on a thread-pool
                // thread; logging from DirectLEDControl marshals to the UI itself.
                await Task.Delay(60).ConfigureAwait(false);
                GetBuzzerControlResponse(buzzerDuration);
            }
            // The red LED blinks off and on twice, 200 ms each phase, 800 ms in all, before the
            // final state is set.
            for(int i = 0; i < 2; i++)
            {
                DirectLEDControl(false, false);
                await Task.Delay(200).ConfigureAwait(false);
                DirectLEDControl(true, false);
                await Task.Delay(200).ConfigureAwait(false);
            }
            DirectLEDControl(finalRed, finalGreen);
        }

        /// <summary>
        /// This function flashes one or both of the LEDs in the requested/defined way
        /// </summary>
        /// <param name="flashRed">If true, the red LED will be included in the flashing sequence</param>
        /// <param name="flashGreen">If true, the green LED will be included in the flashing sequence</param>
        /// <param name="ms">The milliseconds time of each flash - on and off for a flash frequency of 1/(2*ms) Htz</param>
        /// <param name="reps">The number of blinks to flash</param>
        /// <param name="finalRed">The final red led state once the flashing is done</param>
        /// <param name="finalGreen">The final green led state once the flashing is done</param>
        /// <returns>When the flashing is done</returns>
        public async Task FlashLED(bool flashRed, bool flashGreen, int ms, int reps, bool finalRed, bool finalGreen)
        {
            // Both LEDs start off so that the first flash shows as a change. With reps of 0 the
            // LEDs go straight to the final state.
            DirectLEDControl(false, false);
            for(int i = 0; i < reps; i++)
            {
                DirectLEDControl(flashRed, flashGreen);
                // Each rep takes 2 * ms. For example ms = 250 and reps = 4 give about 2 s of
                // flashing.
                await Task.Delay(ms).ConfigureAwait(false);
                DirectLEDControl(false, false);
                await Task.Delay(ms).ConfigureAwait(false);
            }
            DirectLEDControl(finalRed, finalGreen);
        }

        /// <summary>
        /// This function triggers a four buzz quickly increasing in frequency - you know that a reset has occured on the card
        /// </summary>
        /// <param name="ms">The duration of each beep - note the safety interval increases proportionately but not the other interval</param>
        /// <param name="reps">The number of beeps to use</param>
        /// <param name="increasingDurationMultiplier">The relative increase in beep duration between beeps - default is 1 for constant</param>
        /// <returns>When the sequence has finished</returns>
        public async Task SoundBuzzerWarning(int ms, int reps, int increasingDurationMultiplier=1)
        {
            // start by immediately switching OFF the buzzer, thereafter, and only then, allow it to beep when triggered!
            GetBuzzerControlResponse(0);
            
            int msIncreasing = ms;
            // The gap before each later beep starts at three times the first beep length and grows
            // at the same rate as the beep.
            int safetyIntervalIncreasing = ms * 3;
            byte duration;
            bool first = true;

            for (int i = 0; i < reps; i++)
            {
                // The cast keeps only the low 8 bits, so values from 2560 ms up wrap around. For
                // example 3000 ms gives 300, which becomes 44, a 440 ms beep. Values under 10 ms
                // give 0.
                duration = (byte)(msIncreasing / 10); // maximum of 255 as a byte so rescale

                // The first beep goes out at once; only the later ones wait.
                if (first)
                {
                    first = false;
                }
                else
                {
                    await Task.Delay(safetyIntervalIncreasing).ConfigureAwait(false);
                }
                
                GetBuzzerControlResponse(duration);

                // With ms = 100 and a multiplier of 2, the beeps last 100, 200 and 400 ms, with
                // gaps of 600 and 1200 ms between them. These products can overflow int after many
                // reps.
                msIncreasing *= increasingDurationMultiplier;
                safetyIntervalIncreasing *= increasingDurationMultiplier;
            }
        }

        /// <summary>
        /// This function triggers all controls via the legacy control functions
        /// </summary>
        public void LegacyDirectLEDAndBuzzerControl()
        {
            // Gives 0x9B: final red and green on, green updated, red initial state on, green blink
            // on.
            byte ledStateControl = PrepareLegacyLEDStateControl(true, true, false, true, true, false, false, true);
            // The first blink is 10 units of 100 ms, then 1 toggle unit and 1 repetition, with the
            // buzzer not linked.
            byte[] blinkingDurationControl = PrepareLegacyBlinkingDurationControl(10, 1, 1, LegacyBuzzerLink.BuzzerOff);
            GetLegacyPeripheralControlResponse(ledStateControl, blinkingDurationControl);
        }

        #endregion High level LED and buzzer control functions



        #region Dispose methods


        public void Dispose()
        {
            // Disconnect is skipped when Connect failed, but the wrapper is still disposed and
            // monitoring restarted.
            if (_reader.IsConnected)
            {
                // Unpower powers down any card in the field on disconnect.
                _reader.Disconnect(SCardReaderDisposition.Unpower);
            }
            if (_disposeWrapper)
            {
                // The wrapper is disposed only when this object created it; a shared wrapper is
                // left to its owner.
                _sharedReader.Dispose();
            }
            if(_restartMonitoringOnDispose)
            {
                ControllerData.MainController.StartScanMonitoring();
            }
        }

        #endregion



        #region ACR1252 behaviour exposure functions


        /// <summary>
        /// This function reads the LED and Buzzer behaviour byte
        /// </summary>
        /// <returns>The current behviour selected in the ACR1252 Buzzer and LED reader</returns>
        private byte GetReadLEDAndBuzzerBehaviourResponse()
        {

            //Prepare the ACR1252 instruction to get the
            CommandApdu getAcr1252LEDAndBuzzerCommand = PrepareReadLEDAndBuzzerBehaviourCommand();

            //To hold responses
            byte[] reponseApdu = new byte[256];

            // Executes the ioctl_ccid_escape command to send the control code directly to the card reader
            _reader.Control(new IntPtr(IOCTL_CCID_ESCAPE), getAcr1252LEDAndBuzzerCommand.ToArray(), ref reponseApdu);

            // 0xE1 is the class byte expected on a good escape reply, and the behaviour byte sits
            // at index 5.
            if (reponseApdu[0] == 0xE1)
            {
                return reponseApdu[5];
            }
            // Any other class byte throws, and IsACR1252BuzzerBehaviourDefault logs the exception.
            throw new Exception("The class of the response message was " + reponseApdu[0].ToString() + " rather than the expected 0xE1");
        }



        /// <summary>
        /// This function sets the LED and Buzzer behaviour byte
        /// </summary>
        /// <param name="behaviour">Any ACR1252 LED and Buzzer behaviour event</param>
        /// <returns>The response from the reader</returns>
        private byte[] GetSetLEDAndBuzzerBehaviourResponse(byte behaviour)
        {

            //Prepare the ACR1252 instruction to set the specified behaviour
            CommandApdu getAcr1252LEDAndBuzzerCommand = PrepareLEDAndBuzzerBehaviourCommand(behaviour);

            //To hold responses
            byte[] reponseApdu = new byte[256];

            // Executes the ioctl_ccid_escape command to send the control code directly to the card reader
            _reader.Control(new IntPtr(IOCTL_CCID_ESCAPE), getAcr1252LEDAndBuzzerCommand.ToArray(), ref reponseApdu);
            // The raw 256-byte buffer is returned unchecked; the caller reads index 5.
            return reponseApdu;
        }

        /// <summary>
        /// This function performs the bit-shifting operations required to prepare the 8-bit LED and Buzzer behaviour
        /// </summary>
        /// <param name="ledBlinkOnAccess">On configuring an SAM slot, turns OFF the green LED for a short blink</param>
        /// <param name="showPollingStatus">On detecting a or change in a card, flashes the green LED once</param>
        /// <param name="showActivationStatus">Green LED set to ON to indicate a card has been activated and data exchange is ready</param>
        /// <param name="beepOnCardInsert">On detecting a change in card states, buzzes the buzzer for a short while</param>
        /// <param name="beepOnCardRemoval">On removal of a card, buzzes the buzzer for a short while</param>
        /// <param name="beepOnChipReset">On detecting a chip reset, buzzes the buzzer for a short while</param>
        /// <param name="greenLEDOnStatusChange">If none of the above "green activity" functions apply, this keeps the green LED on to show it being on</param>
        /// <param name="redLEDOnStatusChange">Similarly to the previous line, if only two colour LED functions are in use this will always be red when not green</param>
        /// <returns></returns>
        private byte PrepareLEDAndBuzzerBehaviour(bool ledBlinkOnAccess, bool showPollingStatus, bool showActivationStatus,
            bool beepOnCardInsert, bool beepOnCardRemoval, bool beepOnChipReset, bool greenLEDOnStatusChange, bool redLEDOnStatusChange)
        {
            // Start at 0x00 and progressively shift in all true/false toggles
            byte behaviour = (ledBlinkOnAccess) ? (byte)0x01 : (byte)0x00;
            // Each flag sets one bit, from 0x01 for the first argument up to 0x80 for the last.
            behaviour = (showPollingStatus) ? (byte)(behaviour | 0x02) : behaviour;
            behaviour = (showActivationStatus) ? (byte)(behaviour | 0x04) : behaviour;
            behaviour = (beepOnCardInsert) ? (byte)(behaviour | 0x08) : behaviour;
            behaviour = (beepOnCardRemoval) ? (byte)(behaviour | 0x10) : behaviour;
            behaviour = (beepOnChipReset) ? (byte)(behaviour | 0x20) : behaviour;
            behaviour = (greenLEDOnStatusChange) ? (byte)(behaviour | 0x40) : behaviour;
            behaviour = (redLEDOnStatusChange) ? (byte)(behaviour | 0x80) : behaviour;
            return behaviour;
        }

        /// <summary>
        /// This function prepares the PCSC reader Apdu command to get the LED and Buzzer behaviour
        /// </summary>
        /// <returns>The appropriately formatted Apdu CommandApdu instance</returns>
        private CommandApdu PrepareReadLEDAndBuzzerBehaviourCommand()
        {
            // The read uses the same E0 00 00 21 header as the set command, but with no data byte.
            CommandApdu command = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0)
            {
                CLA = 0xE0,
                INS = 0x00,
                P1 = 0x00,
                P2 = 0x21,
                Data = new byte[] { }
            };
            return command;
        }

        /// <summary>
        /// This function prepares the PCSC reader Apdu command to set the LED and Buzzer behaviour (must use byte from above PrepareLEDAndBehaviourByte function)
        /// </summary>
        /// <param name="ledAndBuzzerBehaviour">The 8-bit (byte) value representing the selected LED and Buzzer behaviour by the PrepareLEDAndBehaviourByte function</param>
        /// <returns>The appropriately formatted Apdu CommandApdu instance</returns>
        private CommandApdu PrepareLEDAndBuzzerBehaviourCommand(byte ledAndBuzzerBehaviour)
        {
            CommandApdu command = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0)
            {
                CLA = 0xE0,
                INS = 0x00,
                P1 = 0x00,
                P2 = 0x21,
                Data = new byte[] { ledAndBuzzerBehaviour }
            };
            return command;
        }


        #endregion ACR1252 behaviour exposure functions


        #region ACR1252 control exposure functions


        /// <summary>
        /// This function performs the reader Control function necessary to alter the LED status
        /// </summary>
        /// <param name="ledStatus">The byte status to set the LED to</param>
        /// <returns>The reader Control function response</returns>
        private byte[] GetSetLEDStatusControlResponse(byte ledStatus)
        {
            // Prepare the LED Control Command
            CommandApdu acr1252LEDControlCommand = PrepareLEDControlCommand(new byte[1] { ledStatus });

            // To hold the response bytes
            byte[] result = new byte[256];

            // Executes the ioctl_ccid_escape command to send the control code directly to the card reader
            _reader.Control(new IntPtr(IOCTL_CCID_ESCAPE), acr1252LEDControlCommand.ToArray(), ref result);

            // The response buffer is returned but DirectLEDControl ignores it.
            return result;
        }

        /// <summary>
        /// This function performs the reader Control function necessary to alter the Buzzer status
        /// </summary>
        /// <param name="buzzerOnDuration">The length of time to turn the buzzer sound on for (in units of 10ms)</param>
        /// <returns>The reader Control function response</returns>
        private byte[] GetBuzzerControlResponse(byte buzzerOnDuration)
        {
            // Prepare the Buzzer Control Command
            CommandApdu acr1252BuzzerControlCommand = PrepareBuzzerControlCommand(new byte[1] { buzzerOnDuration });

            // To hold the response bytes
            byte[] result = new byte[256];

            // Executes the ioctl_ccid_escape command to send the control code directly to the card reader
            _reader.Control(new IntPtr(IOCTL_CCID_ESCAPE), acr1252BuzzerControlCommand.ToArray(), ref result);

            return result;
        }

        /// <summary>
        /// This function combines the two 1-bit red and green LED states into a single byte to drive the LEDs
        /// </summary>
        /// <param name="red">If true it prepares a status byte to make the red LED ON</param>
        /// <param name="green">If true it prepares a status byte to make the green LED ON</param>
        /// <returns>The byte to pass to the LED control command</returns>
        private byte PrepareLEDStatus(bool red, bool green)
        {
            // Bit 0x01 is red and 0x02 is green, so both on gives 0x03.
            byte ledValue = (red) ? (byte)0x01 : (byte)0x00;
            ledValue = (green) ? (byte)(ledValue | 0x02) : ledValue;
            return ledValue;
        }

        /// <summary>
        /// This function prepares the PCSC reader apdu to perform the LED status control function (must use output from above PrepareLEDStatus function)
        /// </summary>
        /// <param name="ledStatus">The object to pass the full LED status value in a byte to alter the  LEDs</param>
        /// <returns>The appropriately formatted Apdu CommandApdu instance</returns>
        private CommandApdu PrepareLEDControlCommand(byte[] ledStatus)
        {
            // P2 0x29 selects LED control; it must carry exactly one status byte from
            // PrepareLEDStatus.
            CommandApdu _command = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0)
            {
                CLA = 0xE0,
                INS = 0x00,
                P1 = 0x00,
                P2 = 0x29, // LED Control Byte
                Data = ledStatus
            };
            return _command;
        }

        /// <summary>
        /// This function prepares the PCSC reader apdu to perform the Buzzer status control function
        /// </summary>
        /// <param name="buzzerOnDuration">The byte to pass which is the duration to turn the buzzer ON (in units of 10ms up to max 255 - 2.55s)</param>
        /// <returns>The appropriately formatted Apdu CommandApdu instance</returns>
        private CommandApdu PrepareBuzzerControlCommand(byte[] buzzerOnDuration)
        {
            // P2 0x28 selects buzzer control. A data byte of 0 ends the beep early, which
            // SoundBuzzerWarning uses to silence the buzzer first.
            CommandApdu _command = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0)
            {
                CLA = 0xE0,
                INS = 0x00,
                P1 = 0x00,
                P2 = 0x28, // Buzzer Control Byte
                Data = buzzerOnDuration
            };
            return _command;
        }





        /// <summary>
        /// This function sends the Apdu request to the reader "Control" feature, providing access to the legacy LED and buzzer control functionality
        /// </summary>
        /// <param name="ledStateControl">Byte to control the ledState</param>
        /// <param name="blinkingDurationControl">Four Bytes to respectively control the initial and subsequent blinking duration, repetetions and flags to link the buzzer</param>
        /// <returns>The result of this legacy peripheral control operation from the reader Control feature</returns>
        private byte[] GetLegacyPeripheralControlResponse(byte ledStateControl, byte[] blinkingDurationControl)
        {

            //Prepare the ACR1252 instruction to get the
            CommandApdu getAcr1252LEDAndBuzzerCommand = PrepareLegacyLEDAndBuzzerControlCommand(ledStateControl, blinkingDurationControl);

            //To hold responses
            byte[] reponseApdu = new byte[256];

            // Executes the ioctl_ccid_escape command to send the control code directly to the card reader
            _reader.Control(new IntPtr(IOCTL_CCID_ESCAPE), getAcr1252LEDAndBuzzerCommand.ToArray(), ref reponseApdu);
            return reponseApdu;
        }

        /// <summary>
        /// This function prepares the Apdu CommandApdu to send to the control feature to control the LED and Buzzer in the legacy way
        /// </summary>
        /// <param name="ledStateControl"></param>
        /// <param name="blinkingDurationControl"></param>
        /// <returns></returns>
        private CommandApdu PrepareLegacyLEDAndBuzzerControlCommand(byte ledStateControl, byte[] blinkingDurationControl)
        {
            // This legacy form puts the LED state byte in P2, unlike the E0 commands, and sends
            // the four timing bytes as data.
            CommandApdu command = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0)
            {
                CLA = 0xFF,
                INS = 0x00,
                P1 = 0x40,
                P2 = ledStateControl,
                Data = blinkingDurationControl
            };
            return command;
        }


        /// <summary>
        /// This function prepares the ledStateControl byte to pass to PrepareLegacyLEDAndBuzzerControlCommand
        /// </summary>
        /// <param name="FinalRed">The final Red LED state if UpdateRed is true</param>
        /// <param name="FinalGreen">The final Green LED state if UpdateGreen is true</param>
        /// <param name="UpdateRed">If true will change the Red LED to the state defined by FinalRed</param>
        /// <param name="UpdateGreen">If true will change the Green LED to the state defined by FinalGreen</param>
        /// <param name="InitialRedBlinking">If true will prepare the starting state to have the Red LED ON</param>
        /// <param name="InitialGreenBlinking">If true will prepare the starting state to have the Green LED ON</param>
        /// <param name="RedBlink">If true will make this blink ONLY if InitialRedBlinking</param>
        /// <param name="GreenBlink">If true will make this blink ONLY if InitialGreenBlinking</param>
        /// <returns></returns>
        private byte PrepareLegacyLEDStateControl(bool FinalRed, bool FinalGreen, bool UpdateRed, bool UpdateGreen,
            bool InitialRedBlinking, bool InitialGreenBlinking, bool RedBlink, bool GreenBlink)
        {
            // The bit order runs from FinalRed at 0x01 to GreenBlink at 0x80, following the
            // parameter order.
            byte control = (FinalRed) ? (byte)0x01 : (byte)0x00;
            control = (FinalGreen) ? (byte)(control | 0x02) : control;
            control = (UpdateRed) ? (byte)(control | 0x04) : control;
            control = (UpdateGreen) ? (byte)(control | 0x08) : control;
            control = (InitialRedBlinking) ? (byte)(control | 0x10) : control;
            control = (InitialGreenBlinking) ? (byte)(control | 0x20) : control;
            control = (RedBlink) ? (byte)(control | 0x40) : control;
            control = (GreenBlink) ? (byte)(control | 0x80) : control;
            return control;
        }

        /// <summary>
        /// This enum defines the individual values of the buzzer link byte in the blinkingDurationControl array
        /// </summary>
        private enum LegacyBuzzerLink
        {
            BuzzerOff,
            BuzzerOnT1,
            BuzzerOnT2,
            BuzzerOnBoth
        }
        /// <summary>
        /// This function prepares the blinkingDurationControl array to pass to PrepareLegacyLEDAndBuzzerControlCommand
        /// </summary>
        /// <param name="initialBlinkingDuration100ms">Initial duration for first blink</param>
        /// <param name="toggleBlinkingDuration100ms">Duration for subsequent blinks separated by intervals</param>
        /// <param name="repetitions">As the name suggests</param>
        /// <param name="buzzerLink">Link the buzzer to always turn on after for one LED (can be chained)</param>
        /// <returns></returns>
        private byte[] PrepareLegacyBlinkingDurationControl(byte initialBlinkingDuration100ms,
            byte toggleBlinkingDuration100ms, byte repetitions, LegacyBuzzerLink buzzerLink)
        {
            // Layout: index 0 is the initial duration, 1 the toggle duration, 2 the repetitions, 3
            // the buzzer link. Both durations are in units of 100 ms.
            byte[] array = new byte[4];
            array[0] = initialBlinkingDuration100ms;
            array[1] = toggleBlinkingDuration100ms;
            array[2] = repetitions;
            switch (buzzerLink)
            {
                case LegacyBuzzerLink.BuzzerOff:
                    array[3] = 0x00;
                    break;
                case LegacyBuzzerLink.BuzzerOnT1:
                    array[3] = 0x01;
                    break;
                case LegacyBuzzerLink.BuzzerOnT2:
                    array[3] = 0x02;
                    break;
                case LegacyBuzzerLink.BuzzerOnBoth:
                    array[3] = 0x03;
                    break;
                // Any value outside the enum leaves the buzzer unlinked.
                default:
                    array[3] = 0x00;
                    break;
            }
            return array;
        }




        #endregion
    }
}

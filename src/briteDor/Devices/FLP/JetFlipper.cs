/*
 * Drives a flipper's turn-over and clamp servos through digital IO. Request methods such as Home,
 * TurnOver, Clamp and the jog calls only check and change _state. Monitor, called repeatedly,
 * writes the start and run-mode outputs for that state on each pass and returns to Idle once the
 * sensors confirm the move. Sensor and output bindings come from attributes of the XML node given
 * to the constructor. Failed requests and the Error state raise _trigError, and Reset clears it.
 */
using System.Xml;
using Aitex.Core.Common;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.SCCore;
using Aitex.Sorter.Common;
namespace briteDor.Devices.FLP
{
    public class JetFlipper : FlipperBase
    {
        /// <summary>
        /// Sensor, motor-completion and alarm inputs, each bound once in the constructor from the
        /// node's attributes.
        /// </summary>
        DIAccessor _diIsOrigin, _diIsHorizontal, _diIsTurnOK, _diIsClampOK, _diTurnOverMotorAlarm, _diEnableToRobot, _diIsClampOpen, _diIsClampClose, _diClampMotorAlarm;
        DOAccessor _doTurnOverRunMode, _doTurnHome_START_STOP, _doTurnOverPositionA, _doTurnOverPositionB, _doTurnOverPositionC;//翻转PLC信号
        DOAccessor _doClampRunMode, _doClampHome_START_STOP, _doClampPositionA, _doClampPositionB, _doClampPositionC, _doClearClampAlarm, _doClearTurnOverAlarm;//夹紧PLC信号
        /// <summary>
        /// The constructor binds these to the same IO names as the turn-over position selects SEL0,
        /// SEL1 and SEL2, so jogging and position selection write the same outputs.
        /// </summary>
        DOAccessor _doTurnOverJOGP, _doTurnOverJOGN, _doTurnOverJOG0;
        private string _module;
        /// <summary>
        /// Single state of the machine: request methods set it, and Monitor acts on it and moves it
        /// back to Idle.
        /// </summary>
        private FlipperState _state;
        private Aitex.Core.Util.DeviceTimer _timer;
        private bool _targetClampON;
        /// <summary>
        /// "P" selects the positive jog output; any other value selects the negative one, both when
        /// starting and when stopping.
        /// </summary>
        private string jogNP;
        /// <summary>
        /// Set directly by failed Home and TurnOver requests, tracked from State on every Monitor
        /// pass, and reset by Reset.
        /// </summary>
        public Aitex.Core.Util.R_TRIG _trigError;
        /// <summary>
        /// Both origin and horizontal sensors on means the flipper sits at its home position, which
        /// Homing waits for.
        /// </summary>
        private bool _NotFlipped { get { return _diIsOrigin.Value && _diIsHorizontal.Value; } }
        /// <summary>
        /// Busy while either motor has not reported its position as complete.
        /// </summary>
        public override bool IsBusy { get { return !_diIsTurnOK.Value || !_diIsClampOK.Value; } } 
        /// <summary>
        /// Reports an error when either alarm input reads false.
        /// </summary>
        public override bool IsError { get { return !_diClampMotorAlarm.Value || !_diTurnOverMotorAlarm.Value; } }
        public override bool IsReadyForRobot { get { return _diEnableToRobot.Value; } }
        public override bool IsClampOpen { get { return _diIsClampOpen.Value; } }
        public override bool IsClampClose { get { return _diIsClampClose.Value; } }
        public bool IsFlipperOrigin { get { return _diIsOrigin.Value&&_diIsHorizontal.Value; } }
        /// <summary>
        /// Horizontal without origin is the turned position that Turning waits for.
        /// </summary>
        public bool IsFlipperHorizontal { get { return _diIsHorizontal.Value && !_diIsOrigin.Value; } }
        public override FlipperState State { get { return _state; } }
        /// <summary>
        /// Module takes the node's "module" attribute when it is non-empty and otherwise the
        /// parameter, while _module always keeps the parameter and is used for every log line.
        /// </summary>
        public JetFlipper(string module, XmlElement node, string ioModule = "")
        {
            _trigError = new Aitex.Core.Util.R_TRIG();
            Module = string.IsNullOrEmpty(node.GetAttribute("module")) ? module : node.GetAttribute("module");
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _module = module;
            // Starts in Init, which both Home and Clamp accept.
            _state = FlipperState.Init;

            _diIsOrigin = ParseDiNode("diFlipperTurnOverOriginSensor", node, ioModule);
            _diIsHorizontal = ParseDiNode("diFlipperTurnOverHorizontalSensor", node, ioModule);
            _diIsTurnOK = ParseDiNode("diFlipperTurnOverMotorPosCompleted", node, ioModule);
            _diTurnOverMotorAlarm = ParseDiNode("diFlipperTurnOverMotorAlarm", node, ioModule);
            _diEnableToRobot = ParseDiNode("diFlipperEnableToRobot", node, ioModule);
            _diIsClampClose = ParseDiNode("diFlipperClampClosedSensor", node, ioModule);
            _diIsClampOpen = ParseDiNode("diFlipperClampOpenedSensor", node, ioModule);
            _diIsClampOK = ParseDiNode("diFlipperClampMotorPosCompleted", node, ioModule);
            _diClampMotorAlarm = ParseDiNode("diFlipperClampMotorAlarm", node, ioModule);

            _doTurnOverRunMode = ParseDoNode("doFlipperTurnOverMotorModeSW", node, ioModule);
            _doClampRunMode = ParseDoNode("doFlipperClampMotorModeSW", node, ioModule);
            _doTurnHome_START_STOP = ParseDoNode("doFlipperTurnOverStartStop", node, ioModule);//翻转伺服start信号
            _doClampHome_START_STOP = ParseDoNode("doFlipperClampSTART-STOP", node, ioModule);//夹紧伺服start信号
            _doTurnOverPositionA = ParseDoNode("doFlipperTurnOverSEL0", node, ioModule);//翻转伺服A位置
            _doTurnOverPositionB = ParseDoNode("doFlipperTurnOverSEL1", node, ioModule);//翻转伺服B位置
            _doTurnOverPositionC = ParseDoNode("doFlipperTurnOverSEL2", node, ioModule);//翻转伺服C位置
            _doClampPositionA = ParseDoNode("doFlipperClampSEL0", node, ioModule);//夹紧伺服A位置
            _doClampPositionB = ParseDoNode("doFlipperClampSEL1", node, ioModule);//夹紧伺服B位置
            _doClampPositionC = ParseDoNode("doFlipperClampSEL2", node, ioModule);//夹紧伺服C位置
            _doClearClampAlarm = ParseDoNode("doFlipperClampPGMRES", node,ioModule);
            _doClearTurnOverAlarm = ParseDoNode("doFlipperTurnOverPgmres", node,ioModule);
            _doTurnOverJOGP = ParseDoNode("doFlipperTurnOverSEL0", node, ioModule);
            _doTurnOverJOGN = ParseDoNode("doFlipperTurnOverSEL1", node, ioModule);
            _doTurnOverJOG0 = ParseDoNode("doFlipperTurnOverSEL2", node, ioModule);
            _timer = new Aitex.Core.Util.DeviceTimer();
        }
        /// <summary>
        /// Accepts Idle, Init, Error and Gripping and only switches to Homing; Monitor then drives
        /// the motor. Any other state, such as Turning, turns into Error and returns false.
        /// </summary>
        public override bool Home()
        {
            if (_state == FlipperState.Idle || _state == FlipperState.Init || _state == FlipperState.Error || _state == FlipperState.Gripping)
            {
                briteDor.tool.LogObject.Info(_module.ToString(), "HOME Start.");
                _state = FlipperState.Homing;
                return true;
            }
            else
            {
                _trigError.CLK = true;
                _state = FlipperState.Error;
                briteDor.tool.LogObject.Error(_module.ToString(), string.Format("HOME Failed:status = {0}.", _state));
                return false;
            }
        }

        /// <summary>
        /// Runs on every scan: it writes the outputs for the current state and checks the sensors.
        /// Exceptions are logged and swallowed so the next pass still runs.
        /// </summary>
        public override void Monitor()
        {
            try
            {
                string reason;
                switch (State)
                {
                    // Clamp start stays on with run mode off until the closed sensor is seen, then
                    // both outputs drop and the state returns to Idle.
                    case FlipperState.Gripping:
                        if (IsClampClose)
                        {
                            _doClampRunMode.SetValue(false, out reason);
                            _doClampHome_START_STOP.SetValue(false, out reason);
                            _state = FlipperState.Idle;
                            briteDor.tool.LogObject.Info(_module.ToString(), "Grip over");
                        }
                        else
                        {
                            _doClampRunMode.SetValue(false, out reason);
                            _doClampHome_START_STOP.SetValue(true, out reason);
                        }

                        break;
                    // Same as gripping but with run mode on, so the run-mode output is what tells
                    // opening apart from closing.
                    case FlipperState.UnGripping:
                        if (IsClampOpen)
                        {
                            _doClampRunMode.SetValue(false, out reason);
                            _doClampHome_START_STOP.SetValue(false, out reason);
                            _state = FlipperState.Idle;
                            briteDor.tool.LogObject.Info(_module.ToString(), "UnGrip over");
                        }
                        else
                        {
                            _doClampRunMode.SetValue(true, out reason);
                            _doClampHome_START_STOP.SetValue(true, out reason);
                        }
                        break;
                    // The jog output is held on every pass with no sensor check, and the state
                    // stays here until TurnOverJogStop is called.
                    case FlipperState.TurnOverJog:
                        if(jogNP=="P")
                        {
                            _doTurnOverJOGP.SetValue(true, out reason);
                        }
                        else
                        {
                            _doTurnOverJOGN.SetValue(true, out reason);
                        }
                        break;
                    // Drops the output chosen by the jogNP passed to TurnOverJogStop, then goes
                    // Idle after a single pass.
                    case FlipperState.TurnOverJogStop:
                        if (jogNP == "P")
                        {
                            _doTurnOverJOGP.SetValue(false, out reason);
                        }
                        else
                        {
                            _doTurnOverJOGN.SetValue(false, out reason);
                        }
                        _state = FlipperState.Idle;
                        break;
                    // Run mode on drives toward the turned position; the move ends when horizontal
                    // is on and origin is off.
                    case FlipperState.Turning:
                        if (_diIsHorizontal.Value && !_diIsOrigin.Value)
                        {
                            _doTurnOverRunMode.SetValue(false, out reason);
                            _doTurnHome_START_STOP.SetValue(false, out reason);
                            _state = FlipperState.Idle;
                        }
                        else
                        {
                            _doTurnOverRunMode.SetValue(true, out reason);
                            _doTurnHome_START_STOP.SetValue(true, out reason);
                        }
                        break;
                    // Run mode off drives back toward home; the move ends when both horizontal and
                    // origin are on.
                    case FlipperState.Homing:
                        if (_diIsHorizontal.Value && _diIsOrigin.Value)
                        {
                            _doTurnOverRunMode.SetValue(false, out reason);
                            _doTurnHome_START_STOP.SetValue(false, out reason);
                            _state = FlipperState.Idle;
                        }
                        else
                        {
                            _doTurnOverRunMode.SetValue(false, out reason);
                            _doTurnHome_START_STOP.SetValue(true, out reason);
                        }
                        break;
                    // Idle forces every clamp and turn output off on each pass, so any motion
                    // stops once the state returns here.
                    case FlipperState.Idle:
                        _doClampRunMode.SetValue(false, out reason);
                        _doClampHome_START_STOP?.SetValue(false, out reason);
                        _doTurnOverRunMode.SetValue(false, out reason);
                        _doTurnHome_START_STOP.SetValue(false, out reason);
                        break;
                    default:
                        break;
                }
                // The trigger follows State on each pass, so its edge fires once when Error is
                // entered.
                _trigError.CLK = State == FlipperState.Error;
            }
            catch (System.Exception err)
            {
                briteDor.tool.LogObject.Error(_module.ToString(), err);
            }
        }
        /// <summary>
        /// Requires Idle with the clamp closed. From home it starts Turning, and from any other
        /// position it starts Homing, so repeated calls toggle the flipper between the two
        /// positions.
        /// </summary>
        public override bool TurnOver()
        {
            if (_state == FlipperState.Idle && IsClampClose)
            {
                if (_NotFlipped)
                    _state = FlipperState.Turning;
                else
                    _state = FlipperState.Homing;
                briteDor.tool.LogObject.Info(_module.ToString(), "Turn over Start.");
                return true;
            }
            else
            {
                // Each failing condition is logged separately, so both messages can appear for one
                // call.
                if(!(_state == FlipperState.Idle))
                {
                    briteDor.tool.LogObject.Error(_module.ToString(), string.Format("Turn over failed. Status:{0}", _state.ToString()));
                }

                if (!(IsClampClose))
                {
                    briteDor.tool.LogObject.Error(_module.ToString(), string.Format("Turn over failed. Clamp is not close"));
                }
                // Any refusal puts the flipper in Error; Clamp then refuses until Reset runs or a
                // Home completes.
                _trigError.CLK = true;
                _state = FlipperState.Error;
                return false;
            }
        }
        /// <summary>
        /// Accepts only Idle or Init. Otherwise it logs and returns false but, unlike TurnOver,
        /// leaves the state unchanged.
        /// </summary>
        public override bool Clamp(bool ClampOn)
        {
            _targetClampON = ClampOn;
            if (_state == FlipperState.Idle || _state == FlipperState.Init)
            {
                if (ClampOn)
                {
                    _state = FlipperState.Gripping;
                }
                else
                {
                    _state = FlipperState.UnGripping;
                }
                return true;
            }
            else
            {
                briteDor.tool.LogObject.Error(_module.ToString(), string.Format("Clamp failed. Status:{0}", _state.ToString()));
                return false;
            }
        }
        /// <summary>
        /// No state check: any state, including a move in progress, is replaced by TurnOverJog. The
        /// direction is only read later by Monitor from jogNP.
        /// </summary>
        public bool TurnOverJog(string NorP)
        {
            briteDor.tool.LogObject.Info("jetflipper", "TrunOverJog----" + NorP);
            jogNP = NorP;
            if (jogNP =="P")
            {
                _state = FlipperState.TurnOverJog;
            }
            else
            {
                _state = FlipperState.TurnOverJog;
            }
            return true;
        }
        /// <summary>
        /// Also unchecked; Monitor turns off the output chosen by NorP and then returns to Idle.
        /// </summary>
        public bool TurnOverJogStop(string NorP)
        {
            briteDor.tool.LogObject.Info("jetflipper", "TrunOverJogStop----" + NorP);
            jogNP = NorP;
            if (jogNP == "P")
            {
                _state = FlipperState.TurnOverJogStop;
            }
            else
            {
                _state = FlipperState.TurnOverJogStop;
            }
            return true;
        }
        /// <summary>
        /// In Error, writes false to the clamp and turn-over alarm-clear outputs. Only when both
        /// writes succeed are the trigger and state reset to Idle; otherwise the state stays Error.
        /// Outside Error it goes straight to Idle, which stops any motion on the next Monitor pass.
        /// </summary>
        public override void Reset()
        {
            if (State == FlipperState.Error)
            {
                string reason;
                // The && short-circuits, so the turn-over clear is not written when the clamp
                // write fails.
                if (_doClearClampAlarm.SetValue(false, out reason) && _doClearTurnOverAlarm.SetValue(false, out reason))
                {
                    _trigError.RST = true;
                    _state = FlipperState.Idle;
                }
                else
                {
                    briteDor.tool.LogObject.Error(_module, "Clear Error failed:" + reason);
                }
            }
            else
                _state = FlipperState.Idle;
        }
        /// <summary>
        /// Logs only the two motor-completion inputs and changes nothing.
        /// </summary>
        public override void ShowAction()
        {
            briteDor.tool.LogObject.Info("Flipper",string.Format("TurnOver Complete:{0},Clamp Complete:{1}", _diIsTurnOK.Value, _diIsClampOK.Value));
        }
    }
 }

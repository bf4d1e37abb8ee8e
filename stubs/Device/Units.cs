// 替身: 外部框架 Aitex.Core.RT.Device.Unit (IoSensor, IoTrigger, IoSignalTower, IoCoolingBuffer, E84Passiver) 与 MECF.Framework.Common.Device.Bases (TowerLightStatus, LightType, LightState) 的替代实现; 设备经 IO 映像读写
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aitex.Core.Common;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.Common.Device.Bases;

namespace Aitex.Core.RT.Device.Unit
{
    /// <summary>IO 单元的公共部分: 从设备节点读 id / display / schematicId / module</summary>
    public class IoUnit : BaseDevice
    {
        protected IoUnit(string module, XmlElement node)
        {
            Module = string.IsNullOrEmpty(node.GetAttribute("module")) ? module : node.GetAttribute("module");
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
        }

        public virtual bool Initialize()
        {
            return true;
        }

        public virtual void Monitor()
        {
        }

        public virtual void Reset()
        {
        }

        public virtual void Terminate()
        {
        }
    }

    /// <summary>一个数字输入 (属性 di); 值变化时在 Monitor 中发 OnSignalChanged</summary>
    public class IoSensor : IoUnit, IDevice
    {
        readonly DIAccessor _di;
        bool _last;

        public IoSensor(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _di = ParseDiNode("di", node, ioModule);
        }

        public event Action<IoSensor, bool> OnSignalChanged;

        public bool Value => _di.Value;

        public override bool Initialize()
        {
            _last = Value;
            return true;
        }

        public override void Monitor()
        {
            bool value = Value;
            if (value == _last)
                return;
            _last = value;
            OnSignalChanged?.Invoke(this, value);
        }
    }

    /// <summary>一个数字输出 (属性 do)</summary>
    public class IoTrigger : IoUnit, IDevice
    {
        readonly DOAccessor _do;

        public IoTrigger(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _do = ParseDoNode("do", node, ioModule);
        }

        public bool SetTrigger(bool value, out string reason)
        {
            return _do.SetValue(value, out reason);
        }
    }

    /// <summary>信号塔上的一盏灯 (或蜂鸣器)</summary>
    public class SignalLight
    {
        readonly DOAccessor _do;

        internal SignalLight(DOAccessor output)
        {
            _do = output;
        }

        public TowerLightStatus StateSetPoint { get; set; }

        internal int BlinkMs { get; set; } = 500;

        internal void Output()
        {
            bool on = StateSetPoint == TowerLightStatus.On
                      || (StateSetPoint == TowerLightStatus.Blinking && (Environment.TickCount & int.MaxValue) / Math.Max(BlinkMs, 1) % 2 == 0);
            _do.SetValue(on, out _);
        }
    }

    /// <summary>
    /// 信号塔: 属性 doRed/doYellow/doGreen/doBlue/doWhite/doBuzzer1/doBuzzer2; 主机控制时灯由 SetLight 设定,
    /// 否则 (装了 CustomSignalTower 规则时) 取第一条为真的 DATA 项给出的灯态
    /// </summary>
    public class IoSignalTower : IoUnit, IDevice
    {
        class Rule
        {
            public string Module;
            public string Key;
            public Dictionary<SignalLight, TowerLightStatus> States;
        }

        List<Rule> _rules;

        public IoSignalTower(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            Red = Light("doRed", node, ioModule);
            Yellow = Light("doYellow", node, ioModule);
            Green = Light("doGreen", node, ioModule);
            Blue = Light("doBlue", node, ioModule);
            White = Light("doWhite", node, ioModule);
            Buzzer1 = Light("doBuzzer1", node, ioModule);
            Buzzer2 = Light("doBuzzer2", node, ioModule);
        }

        public SignalLight Red { get; }
        public SignalLight Yellow { get; }
        public SignalLight Green { get; }
        public SignalLight Blue { get; }
        public SignalLight White { get; }
        public SignalLight Buzzer1 { get; }
        public SignalLight Buzzer2 { get; }

        public bool HostControl { get; set; }

        IEnumerable<SignalLight> Lights => new[] { Red, Yellow, Green, Blue, White, Buzzer1, Buzzer2 }.Where(l => l != null);

        SignalLight Light(string attr, XmlElement node, string ioModule)
        {
            var output = ParseDoNode(attr, node, ioModule);
            return output == null ? null : new SignalLight(output);
        }

        public void SetLight(LightType type, LightState state, int blinkMs)
        {
            var light = type == LightType.RED ? Red : type == LightType.YELLOW ? Yellow : type == LightType.GREEN ? Green
                : type == LightType.BLUE ? Blue : type == LightType.WHITE ? White : type == LightType.BUZZER1 ? Buzzer1 : Buzzer2;
            if (light == null)
                return;
            light.BlinkMs = blinkMs;
            light.StateSetPoint = state == LightState.ON ? TowerLightStatus.On : state == LightState.BLINK ? TowerLightStatus.Blinking : TowerLightStatus.Off;
        }

        /// <summary>规则文件: &lt;SignalTower&gt;&lt;STEvent name="模块.数据项" Red="On|Off|Blinking" …/&gt;…, 靠前的优先</summary>
        public void CustomSignalTower(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file.Replace('\\', '/'));
            var lights = new Dictionary<string, SignalLight>
            {
                { "Red", Red }, { "Yellow", Yellow }, { "Green", Green }, { "Blue", Blue }, { "White", White }, { "Buzzer1", Buzzer1 }, { "Buzzer2", Buzzer2 },
            };
            var rules = new List<Rule>();
            foreach (XmlElement item in doc.SelectNodes("//STEvent"))
            {
                string name = item.GetAttribute("name");
                int dot = name.IndexOf('.');
                var rule = new Rule { Module = name.Substring(0, dot), Key = name.Substring(dot + 1), States = new Dictionary<SignalLight, TowerLightStatus>() };
                foreach (var kv in lights.Where(kv => kv.Value != null))
                {
                    string state = item.GetAttribute(kv.Key);
                    rule.States[kv.Value] = string.IsNullOrEmpty(state) ? TowerLightStatus.Off : (TowerLightStatus)Enum.Parse(typeof(TowerLightStatus), state, true);
                }
                rules.Add(rule);
            }
            _rules = rules;
        }

        public override void Reset()
        {
            foreach (var light in Lights)
                light.StateSetPoint = TowerLightStatus.Off;
        }

        public override void Monitor()
        {
            if (!HostControl && _rules != null)
            {
                var rule = _rules.FirstOrDefault(r => DATA.Poll(r.Module, r.Key) is bool b && b);
                foreach (var light in Lights)
                    light.StateSetPoint = rule != null && rule.States.TryGetValue(light, out var state) ? state : TowerLightStatus.Off;
            }
            foreach (var light in Lights)
                light.Output();
        }
    }

    /// <summary>
    /// 冷却缓冲台: 升降 (doLiftUp/doLiftDown, 反馈 diLiftUp/diLiftDown) 与 3/4 寸定位 (do3Inch/do4Inch, 反馈 di3Inch/di4Inch);
    /// Move 置输出, 反馈跟上时动作结束, 超过 timeout 秒 (默认 10) 报错; 在 WaferManager 中登记同名的一槽位置
    /// </summary>
    public class IoCoolingBuffer : IoUnit, IDevice
    {
        readonly DIAccessor _diLiftUp, _diLiftDown, _di3Inch, _di4Inch;
        readonly DOAccessor _doLiftUp, _doLiftDown, _do3Inch, _do4Inch;
        readonly DeviceTimer _timer = new DeviceTimer();
        readonly int _timeoutMs;
        bool _targetUp;

        public IoCoolingBuffer(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _diLiftUp = ParseDiNode("diLiftUp", node, ioModule);
            _diLiftDown = ParseDiNode("diLiftDown", node, ioModule);
            _di3Inch = ParseDiNode("di3Inch", node, ioModule);
            _di4Inch = ParseDiNode("di4Inch", node, ioModule);
            _doLiftUp = ParseDoNode("doLiftUp", node, ioModule);
            _doLiftDown = ParseDoNode("doLiftDown", node, ioModule);
            _do3Inch = ParseDoNode("do3Inch", node, ioModule);
            _do4Inch = ParseDoNode("do4Inch", node, ioModule);
            _timeoutMs = (int.TryParse(node.GetAttribute("timeout"), out int seconds) ? seconds : 10) * 1000;
            MECF.Framework.Common.SubstrateTrackings.WaferManager.Instance.SubscribeLocation(Name, 1);
        }

        public bool Moving { get; private set; }
        public bool Busy => Moving;
        public bool Error { get; private set; }

        public bool FeedbackLift => _diLiftUp.Value;
        public bool SetPointLift => _doLiftUp.Value;
        public bool Feedback3Inch => _di3Inch.Value;
        public bool Feedback4Inch => _di4Inch.Value;
        public bool SetPoint3Inch => _do3Inch.Value;
        public bool SetPoint4Inch => _do4Inch.Value;

        public bool CheckPinUp() => _diLiftUp.Value && !_diLiftDown.Value;

        public bool CheckPinDown() => _diLiftDown.Value && !_diLiftUp.Value;

        public bool CheckMovedUp() => CheckPinUp();

        public bool CheckMovedDown() => CheckPinDown() && Feedback3Inch == SetPoint3Inch && Feedback4Inch == SetPoint4Inch;

        /// <summary>升: 松开定位再顶起; 降: 落下并按尺寸定位 (W75 为 3 寸, WS0/UNKNOWN 不定位, 其余 4 寸)</summary>
        public bool Move(WaferSize size, bool up, out string reason)
        {
            if (Moving)
            {
                reason = $"{Name} is busy";
                return false;
            }
            bool inch3 = !up && size == WaferSize.W75;
            bool inch4 = !up && size != WaferSize.W75 && size != WaferSize.WS0 && size != WaferSize.UNKNOWN;
            _doLiftUp.SetValue(up, out reason);
            _doLiftDown.SetValue(!up, out reason);
            _do3Inch.SetValue(inch3, out reason);
            _do4Inch.SetValue(inch4, out reason);
            _targetUp = up;
            Moving = true;
            _timer.Start(_timeoutMs);
            return true;
        }

        public bool Home(out string reason)
        {
            Error = false;
            Moving = false;
            return Move(WaferSize.UNKNOWN, false, out reason);
        }

        public override void Monitor()
        {
            if (!Moving)
                return;
            if (_targetUp ? CheckMovedUp() : CheckMovedDown())
            {
                Moving = false;
                _timer.Stop();
            }
            else if (_timer.IsTimeout())
            {
                Moving = false;
                Error = true;
                _timer.Stop();
                LOG.Write($"{Name} move {(_targetUp ? "up" : "down")} timeout");
            }
        }

        public override void Reset()
        {
            Error = false;
        }
    }

    /// <summary>E84 被动端信号: 输入 diValid/diCS0/diCS1/diTrReq/diBusy/diCompt/diCont, 输出 doLoadReq/doUnloadReq/doReady/doHOAvbl/doES</summary>
    public class E84Passiver : IoUnit, IDevice
    {
        readonly DIAccessor _diValid, _diCS0, _diCS1, _diTrReq, _diBusy, _diCompt, _diCont;
        readonly DOAccessor _doLoadReq, _doUnloadReq, _doReady, _doHOAvbl, _doES;

        public E84Passiver(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _diValid = ParseDiNode("diValid", node, ioModule);
            _diCS0 = ParseDiNode("diCS0", node, ioModule);
            _diCS1 = ParseDiNode("diCS1", node, ioModule);
            _diTrReq = ParseDiNode("diTrReq", node, ioModule);
            _diBusy = ParseDiNode("diBusy", node, ioModule);
            _diCompt = ParseDiNode("diCompt", node, ioModule);
            _diCont = ParseDiNode("diCont", node, ioModule);
            _doLoadReq = ParseDoNode("doLoadReq", node, ioModule);
            _doUnloadReq = ParseDoNode("doUnloadReq", node, ioModule);
            _doReady = ParseDoNode("doReady", node, ioModule);
            _doHOAvbl = ParseDoNode("doHOAvbl", node, ioModule);
            _doES = ParseDoNode("doES", node, ioModule);
        }

        public bool DiValid => _diValid.Value;
        public bool DiCS0 => _diCS0.Value;
        public bool DiCS1 => _diCS1.Value;
        public bool DiTrReq => _diTrReq.Value;
        public bool DiBusy => _diBusy.Value;
        public bool DiCompt => _diCompt.Value;
        public bool DiCont => _diCont.Value;
        public bool DoLoadReq => _doLoadReq.Value;
        public bool DoUnloadReq => _doUnloadReq.Value;
        public bool DoReady => _doReady.Value;
        public bool DoHOAvbl => _doHOAvbl.Value;
        public bool DoES => _doES.Value;

        public override bool Initialize()
        {
            return _doES.SetValue(true, out _);
        }

        /// <summary>自动 (AMHS) 交接: 允许交接 (HO_AVBL) 与非急停 (ES)</summary>
        public bool SetAMHS(out string reason)
        {
            _doES.SetValue(true, out reason);
            return _doHOAvbl.SetValue(true, out reason);
        }

        /// <summary>手动: 撤下交接许可与全部请求</summary>
        public bool SetManual(out string reason)
        {
            _doLoadReq.SetValue(false, out reason);
            _doUnloadReq.SetValue(false, out reason);
            _doReady.SetValue(false, out reason);
            return _doHOAvbl.SetValue(false, out reason);
        }
    }
}

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>灯态: 1 亮, 2 闪</summary>
    public enum TowerLightStatus
    {
        Off = 0,
        On = 1,
        Blinking = 2,
    }

    public enum LightType
    {
        RED,
        YELLOW,
        GREEN,
        BLUE,
        WHITE,
        BUZZER1,
        BUZZER2,
    }

    public enum LightState
    {
        ON,
        OFF,
        BLINK,
    }

    /// <summary>同一信号塔在本命名空间下的名字 (SigoutTask 只引入本命名空间); 配置里建立的就是它</summary>
    public class IoSignalTower : Aitex.Core.RT.Device.Unit.IoSignalTower
    {
        public IoSignalTower(string module, XmlElement node, string ioModule = "") : base(module, node, ioModule)
        {
        }
    }
}

/*
 * Wires up the main window of the EFEM runtime as a Caliburn.Micro view model. The constructor
 * starts the shared operation, data and WCF managers and loads Efem.sccfg into the system config.
 * It then builds the config tree, registers the IO card definitions with the device manager, takes
 * a first snapshot of card dio000 and resolves load port LP1. Load, reached through OnLoad,
 * initializes RouteManager1 and EfemEntity, publishes the DI/DO and log lists through DATA, and
 * starts a two-second timer that refreshes IO and flipper state. Editing works as a chain: a tree
 * node's ShowItems calls _showItems, and each grid row's Comfirm command calls _confirmChange.
 * Load port commands are composed from the selected mnemonics, and route messages are posted
 * through ChangeState and StartCycle.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using briteDor.Devices;
using briteDor.Devices.IODevices;
using briteDor.Devices.LP;
using briteDor.Modules;
using briteDor.Modules.EFEMs;
using briteDor.tool;
using Caliburn.Micro;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robots.RobotBase;
using Aitex.Sorter.Common;
using Common;
using Common.DataCenter;
using Common.OP;
using Common.OperationCenter;
using Common.WcfService;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.LoadPorts.LoadPortBase;
using Aitex.Common.Util;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.IOCore;

namespace briteDor
{
    /// <summary>
    /// Setters that call NotifyOfPropertyChange only tell the view when the whole value is
    /// replaced. Adding to a plain List property afterwards raises no notification, so lists here
    /// are built first and then assigned.
    /// </summary>
    public class MainWindowViewModel : PropertyChangedBase
    {

        /// <summary>
        /// Root of the config tree. It is created once in the constructor, and GetSCTreeStatus adds
        /// one child per first path segment beneath it.
        /// </summary>
        TreeChildren _sc;

        public TreeChildren SCTree
        {

            get => _sc;
            set
            {
                _sc = value;

                NotifyOfPropertyChange(() => SCTree);
            }

        }

        List<GridData> _gridDatas;

        /// <summary>
        /// _showItems replaces this list as a whole. _confirmChange edits rows in place and relies
        /// on GridData raising its own CurrentValue notification.
        /// </summary>
        public List<GridData> GridDatas
        {
            get => _gridDatas;
            set
            {
                _gridDatas = value;

                NotifyOfPropertyChange(() => GridDatas);
            }
        }
        /// <summary>
        /// Wraps Load. It must be executed once after construction, or RouteManager1, EfemEntity,
        /// the DATA subscriptions and the refresh timer are never started.
        /// </summary>
        public ICommand OnLoad { get; set; }

        /// <summary>
        /// Names of RouteManager1.MSG in enum order. ChangeState parses the selected name back into
        /// the enum, so every entry here round-trips.
        /// </summary>
        public List<string> RTMsg { get; set; }

        private string _selectedMsg;
        /// <summary>
        /// Starts as the first message name, or as an empty string when the enum has no values. An
        /// empty string fails Enum.TryParse, so ChangeState then sends nothing.
        /// </summary>
        public string SelectedMsg
        {
            get { return _selectedMsg; }
            set
            {
                _selectedMsg = value;
                NotifyOfPropertyChange(() => SelectedMsg);
            }
        }

        /// <summary>
        /// Mnemonics offered for SET messages, filled by Debug. LPGET and LPMOV below serve GET and
        /// MOV messages the same way.
        /// </summary>
        public List<string> LPSET { get; set; }

        public List<string> LPGET { get; set; }

        public List<string> LPMOV { get; set; }

        /// <summary>
        /// Stays null until Load creates and starts it. DataTimer_Tick is its only handler.
        /// </summary>
        public DispatcherTimer _dp;

        string _flipperstate;
        /// <summary>
        /// Rewritten on every timer tick with the state of RouteManager1's flipper, turned into a
        /// string.
        /// </summary>
        public string FlipperState
        {
            get
            { return _flipperstate; }
            set
            {
                _flipperstate = value;

                NotifyOfPropertyChange(() => FlipperState);
            }
        }

        private string lpsetcommand;
        private string lpgetcommand;
        private string lpmovcommand;
        private string setparam;

        public string LPSetCommand
        {
            get => lpsetcommand;
            set
            {
                lpsetcommand = value;
                NotifyOfPropertyChange(() => LPSetCommand);
            }
        }
        public string LPGetCommand
        {
            get => lpgetcommand;
            set
            {
                lpgetcommand = value;
                NotifyOfPropertyChange(() => LPGetCommand);
            }
        }
        public string LPMovCommand
        {
            get => lpmovcommand;
            set
            {
                lpmovcommand = value;
                NotifyOfPropertyChange(() => LPMovCommand);
            }
        }
        /// <summary>
        /// An empty string means SendSet adds no parameter. Any other text is appended after a
        /// slash.
        /// </summary>
        public string SetParam
        {
            get => setparam;
            set
            {
                setparam = value;
                NotifyOfPropertyChange(() => SetParam);
            }
        }

        /// <summary>
        /// Load port LP1, resolved after InitCommonModules has initialized DeviceManager. SendSet,
        /// SendGet and SendMov all send through it.
        /// </summary>
        HirataLoadPort lp;
        public MainWindowViewModel()
        {
            #region 公共模块初始化
            // Shared managers come up first. The WCF manager receives three service types to host.
            Singleton<OperationManager>.Instance.Initialize();
            Singleton<DataManager>.Instance.Initialize();
            Singleton<WcfServiceManager>.Instance.Initialize(typeof(SomebodyService), typeof(Common.WcfService.Efem.EfemService), typeof(QueryDataService));
            #endregion

            Trace.WriteLine(ModuleName.RT);

            OnLoad = new CommandBase(Load);

            #region  软件界面数据
            LogObject.Info("RT", "--------------------------------------------------");

            SCTree = new TreeChildren();
            // The system config must be loaded here, before GetSCTreeStatus and InitCommonModules,
            // because both read SC values.
            string cfgFileName = PathManager.GetCfgDir() + "Efem.sccfg";
            Singleton<SystemConfigManager>.Instance.Initialize(cfgFileName);
            // Builds the tree from SC.GetItemList, so it depends on the config initialized just
            // above.
            GetSCTreeStatus();
            #endregion

            #region RouteManager界面数据
            GridDatas = new List<GridData>();
            RTMsg = GetMsgItems();
            // Falls back to an empty string when no message names exist, so RTMsg[0] is never read
            // on an empty list.
            SelectedMsg = RTMsg.Count > 0 ? RTMsg[0] : "";
            #endregion
            #region 设备初始化
            // Reads System.DeviceType from the config and builds the IO providers and devices. It
            // must run before GetIOCard and before the LP1 lookup below.
            InitCommonModules();

            // Takes the first IO snapshot now, so the lists are filled before Load starts the
            // timer.
            GetIOCard();
            Debug();
            lp = DEVICE.GetDevice<HirataLoadPort>("LP1");

            #endregion
        }

        /// <summary>
        /// 调试
        /// </summary>

        private void Debug()
        {
            // The same mnemonic can appear under more than one prefix. MAPP is in all three lists,
            // and MAP1, MAP2 and POSO are in both SET and GET, so the prefix alone decides how a
            // message is framed.
            LPSET = new List<string> {
                        "RSET",
                        "RTRY",
                        "STPP",
                        "PASE",
                        "ABOT",
                        "RESM",
                        "TYP1",
                        "TYP2",
                        "TYP3",
                        "TYP4",
                        "TYP5",
                        "MAPP",
                        "MAP1",
                        "MAP2",
                        "POSO"
                    };
            LPGET = new List<string>() {
                        "STAS",
                        "STA1",
                        "STA2",
                        "MDAT",
                        "MAPR",
                        "VERN",
                        "MAPP",
                        "MAP1",
                        "MAP2",
                        "POSO",
                        "POSD",
                        "MDAH",
                        "MDAP",
                        "MDTC",
                        "MDHS",
                        "MDPS",
                        "LEST",
                        };
            LPMOV = new List<string>() {
                        "ORGN",
                        "ABGN",
                        "FPLD",
                        "FPML",
                        "FDOC",
                        "FDLD",
                        "FDML",
                        "FCLD",
                        "FCML",
                        "FPUL",
                        "FPMU",
                        "FVOF",
                        "FVUL",
                        "FUDC",
                        "FUMD",
                        "MAPP",
                        "RMAP",
                        "Z_MP",
                          };

            // Preselects the first entry of each list so the send methods never build a message
            // around a null command.
            LPSetCommand = LPSET[0];
            LPGetCommand = LPGET[0];
            LPMovCommand = LPMOV[0];
            SetParam = "";
        }
        public void SendSet()
        {
            // The message is built as prefix, command, optional parameter, then a terminating
            // semicolon. With RSET and no parameter it is "SET:RSET;". With parameter 5 it becomes
            // "SET:RSET/5;".
            string message = "SET:" + LPSetCommand;
            if (SetParam == "")
            { message += ";"; }
            else
            { message += "/" + SetParam + ";"; }

            lp.SendMessage(message);
        }
        public void SendGet()
        {
            // GET messages never take a parameter. STAS gives "GET:STAS;".
            string message = "GET:" + LPGetCommand + ";";
            Trace.WriteLine(message);
            lp.SendMessage(message);
        }
        public void SendMov()
        {
            // MOV messages never take a parameter. ORGN gives "MOV:ORGN;".
            string message = "MOV:" + LPMovCommand + ";";
            Trace.WriteLine(message);
            lp.SendMessage(message);
        }

        void DataTimer_Tick(object sender, EventArgs e)
        {
            // Runs on the dispatcher thread every two seconds. GetIOCard replaces the DI and DO
            // collections wholesale rather than updating them in place.
            GetIOCard();

            // Reads the flipper through RouteManager1, so it relies on Load having already
            // initialized that manager.
            FlipperState = Singleton<RouteManager1>.Instance.GetFlipper().State.ToString();
        }
        private void Load()
        {

            #region 模块初始化
            // RouteManager1 is initialized first. Then EfemEntity receives its data through
            // SetEfemData before its own Initialize runs.
            Singleton<RouteManager1>.Instance.Initialize();
            Singleton<EfemEntity>.Instance.SetEfemData();
            Singleton<EfemEntity>.Instance.Initialize();
            #endregion

            #region 数据推送

            #region IO
            // The lambdas read the property on each query. Because the timer swaps in new
            // collections, subscribers always get the latest snapshot, and the IgnoreSaveDB flag
            // is passed with each.
            DATA.Subscribe("DIItemList", () => DiItemList, Aitex.Core.Util.SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe("DOItemList", () => DoItemList, Aitex.Core.Util.SubscriptionAttribute.FLAG.IgnoreSaveDB);
            #endregion

            #region 日志
            // Publishes the log list through the same DATA channel, with the same flag.
            DATA.Subscribe("GetLogList", () => LogObject.GetLogList(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            #endregion

            #endregion

            #region 定时刷新
            // DispatcherTimer raises Tick on the UI thread, so the handler can assign bound
            // properties directly.
            _dp = new DispatcherTimer();

            _dp.Tick += DataTimer_Tick;

            _dp.Interval = TimeSpan.FromSeconds(2);

            _dp.Start();
            #endregion
        }

        public void ChangeState()
        {
            RouteManager1.MSG state;

            // Because RTMsg holds the enum names, a selected entry parses. Anything else falls
            // through silently.
            if (Enum.TryParse(SelectedMsg, out state))
            {
                Trace.WriteLine("发送指令" + state);
                switch (state)
                {
                    // MapWafer targets LP1. Pick and Place target CoolingBuffer1 with two extra
                    // arguments of 0. Every other message is posted without arguments.
                    case RouteManager1.MSG.MapWafer:
                        Singleton<RouteManager1>.Instance.CheckToPostMsg(state, "LP1");
                        break;
                    case RouteManager1.MSG.Pick:
                        Singleton<RouteManager1>.Instance.CheckToPostMsg(state, "CoolingBuffer1", 0, 0);
                        break;
                    case RouteManager1.MSG.Place:
                        Singleton<RouteManager1>.Instance.CheckToPostMsg(state, "CoolingBuffer1", 0, 0);
                        break;
                    default:
                        Singleton<RouteManager1>.Instance.CheckToPostMsg(state);
                        break;
                }

            }

        }

        private List<string> GetMsgItems()
        {
            List<string> items = new List<string>();

            // Enum.GetValues returns values in order of their underlying numbers, which sets the
            // order of the drop-down.
            foreach (var item in Enum.GetValues(typeof(RouteManager1.MSG)))
            { items.Add(item.ToString()); }

            return items;
        }

        /// <summary>
        /// 对象数据类型必须与数据值类型对应，否则报错
        /// </summary>
        /// <param name="item"></param>

        #region SC
        public void _confirmChange(object item)
        {
            // The command parameter must be a GridData row, otherwise the cast throws
            // InvalidCastException. The config key is formed as Header + "." + Name.
            GridData data = (GridData)item;

            //更新数据显示

            switch (data.Type)
            {
                // Integer rows are written only when Setpoint parses as an int. For example, "abc"
                // fails TryParse, and the stored value stays as it was.
                case "Integer":
                    int i;
                    if (int.TryParse(data.Setpoint, out i))
                    {
                        SCConfigItem scItem = SC.GetConfigItem(data.Header + "." + data.Name);

                        SC.SetItemValue(data.Header + "." + data.Name, i);
                        SC.SetItemValueFromString(data.Header + "." + data.Name, data.Setpoint);
                        scItem = SC.GetConfigItem(data.Header + "." + data.Name);
                    }
                    break;

                // Bool rows are written only when bool.TryParse accepts the text, which it does
                // for "true" or "false" in any letter case.
                case "Bool":
                    bool b;
                    if (bool.TryParse(data.Setpoint, out b))
                    {
                        SC.SetItemValue(data.Header + "." + data.Name, b);
                        SC.SetItemValue(data.Header + "." + data.Name, b);
                    }
                    break;

                // Any other type string is stored as the raw Setpoint text, with no parsing.
                default:
                    SC.SetItemValue(data.Header + "." + data.Name, data.Setpoint);
                    SC.SetItemValue(data.Header + "." + data.Name, data.Setpoint);
                    break;
            }

            //更新显示
            for (int i = 0; i < GridDatas.Count; i++)
            {

                // A row's CurrentValue is updated only when the stored value, read back as a
                // string, equals Setpoint exactly. If the write was skipped, the old value "10"
                // does not equal "abc", and the display is left unchanged.
                if (SC.GetStringValue(data.Header + "." + data.Name) == data.Setpoint && GridDatas[i].Header == data.Header && GridDatas[i].Name == data.Name)
                {

                    GridDatas[i].CurrentValue = data.Setpoint;
                }
            }

            return;

        }

        /// <summary>
        /// Object必须转为传入值对应的类型,不可直接ToString.并且keypair的key与value的下一级对象名必须一致
        /// </summary>
        /// <param name="Items"></param>

        public void _showItems(object Items)
        {

            // The argument must be a List<SCConfigItem>, as held in TreeChildren.Items. A
            // different type throws InvalidCastException.
            List<SCConfigItem> scConfigItems = (List<SCConfigItem>)Items;
            List<GridData> gridData = new List<GridData>();
            foreach (SCConfigItem sc in scConfigItems)
            {

                // One row is created per config item, with Setpoint starting equal to
                // CurrentValue. Each row gets its own command, which routes back to
                // _confirmChange.
                gridData.Add(new GridData()
                {
                    Header = sc.Path,
                    Description = sc.Description,
                    Unint = sc.Unit,
                    Min = sc.Min,
                    Max = sc.Max,
                    CurrentValue = SC.GetConfigItem(sc.Path + "." + sc.Name).Value.ToString(),
                    Comfirm = new CommandBase(_confirmChange),
                    Setpoint = SC.GetConfigItem(sc.Path + "." + sc.Name).Value.ToString(),
                    Name = sc.Name,
                    Type = sc.Type
                });
            }

            GridDatas = gridData;
        }
        /// <summary>
        /// Holds one editable config row. Header is the item path and Name the item name, together
        /// forming the SC key. Setpoint carries the user's edit, and CurrentValue shows what was
        /// accepted.
        /// </summary>
        public class GridData : PropertyChangedBase
        {
            public string Header { get; set; }
            public string Description { get; set; }
            public string Name { get; set; }
            public string Type { get; set; }
            public string Unint { get; set; }
            public string Min { get; set; }
            public string Max { get; set; }

            private string _cv;
            /// <summary>
            /// CurrentValue and Setpoint notify on change, so in-place updates from _confirmChange
            /// reach the view. The other properties are set once, when the row is created.
            /// </summary>
            public string CurrentValue { get => _cv; set { _cv = value; NotifyOfPropertyChange(() => CurrentValue); } }

            private string _sp;

            public string Setpoint { get => _sp; set { _sp = value; NotifyOfPropertyChange(() => Setpoint); } }
            /// <summary>
            /// Bound to _confirmChange, which receives the row itself as its parameter.
            /// </summary>
            public ICommand Comfirm { get; set; }
        }
        /// <summary>
        /// A node of the config tree. Name is a path segment, Items are the config entries attached
        /// at this level, and Children are nested nodes.
        /// </summary>
        public class TreeChildren
        {
            public TreeChildren() { }
            public TreeChildren(string name)
            {
                Name = name;
            }

            public string Name { get; set; }
            /// <summary>
            /// Items and Children are created up front, so code adding to them never meets null.
            /// </summary>
            public List<SCConfigItem> Items { get; set; } = new List<SCConfigItem>();
            public ObservableCollection<TreeChildren> Children { get; set; } = new ObservableCollection<TreeChildren>();

            /// <summary>
            /// Set by GetSCTreeStatus on every node it creates. The root created in the constructor
            /// has none.
            /// </summary>
            public ICommand ShowItems { get; set; }
        }
        #endregion
        #region 初始化

        private void InitCommonModules()
        {
            // Device definitions are loaded first, because the IO card count and the optional
            // installs below are read from them.
            Singleton<DeviceDefineManager>.Instance.Initialize(PathManager.GetCfgDir() + "DeviceDefine.xml");
            string ioCfgPath = PathManager.GetCfgDir() + "IoProviderConfig.xml";
            // GetValue<int> yields an int?. A missing value gives null, which no case matches, so
            // the default branch is taken.
            int? ioCardQuantity = Singleton<DeviceDefineManager>.Instance.GetValue<int>("IoCardQuantity");
            Dictionary<string, Dictionary<int, string>> ioCardDefineDict;
            // The card count selects which define files map to which IO card keys. For 3, the keys
            // are System.dio000, dio001 and dio002, mapped to _ioDefineCardNew.xml,
            // _ioDefineCard2.xml and _ioDefineCard3.xml in the DeviceType folder.
            switch (ioCardQuantity)
            {
                // With a single card, System.Super is registered too, with four define files under
                // the integer keys 256, 512, 1001 and 2001.
                case 1:
                    ioCardDefineDict = new Dictionary<string, Dictionary<int, string>>
                    {
                        {
                            "System.dio000",
                            new Dictionary<int, string>
                            {
                                {
                                    0,
                                    $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCardNew.xml"
                                }
                            }
                        },
                        {
                            "System.Super",
                            new Dictionary<int, string>
                            {
                                {
                                    256,
                                    $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\\\_diDefineSuper.xml"
                                },
                                {
                                    512,
                                    $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\\\_doDefineSuper.xml"
                                },
                                {
                                    1001,
                                    $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\\\_aiDefineSuper.xml"
                                },
                                {
                                    2001,
                                    $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\\\_aoDefineSuper.xml"
                                },

                            }
                        }
                    };
                    break;
                // Counts from 2 to 7 each add one more dio key. Each new card uses its own
                // _ioDefineCardN.xml.
                case 2:
                    ioCardDefineDict = new Dictionary<string, Dictionary<int, string>>
                    {
                        {
                            "System.dio000",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCardNew.xml" } }
                        },
                        {
                            "System.dio001",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard2.xml" }}
                        },
                    };
                    break;
                case 3:
                    ioCardDefineDict = new Dictionary<string, Dictionary<int, string>>
                    {
                        {
                            "System.dio000",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCardNew.xml" } }
                        },
                        {
                            "System.dio001",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard2.xml" }}
                        },
                        {
                            "System.dio002",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard3.xml" }}
                        },
                    };
                    break;
                case 4:
                    ioCardDefineDict = new Dictionary<string, Dictionary<int, string>>
                    {
                        {
                            "System.dio000",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCardNew.xml" } }
                        },
                        {
                            "System.dio001",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard2.xml" }}
                        },
                        {
                            "System.dio002",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard3.xml" }}
                        },
                        {
                            "System.dio003",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard4.xml" }}
                        }
                    };
                    break;
                case 5:
                    ioCardDefineDict = new Dictionary<string, Dictionary<int, string>>
                    {
                        {
                            "System.dio000",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCardNew.xml" } }
                        },
                        {
                            "System.dio001",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard2.xml" }}
                        },
                        {
                            "System.dio002",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard3.xml" }}
                        },
                        {
                            "System.dio003",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard4.xml" }}
                        },
                        {
                            "System.dio004",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard5.xml" }}
                        }
                    };
                    break;
                case 6:
                    ioCardDefineDict = new Dictionary<string, Dictionary<int, string>>
                    {
                        {
                            "System.dio000",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCardNew.xml" } }
                        },
                        {
                            "System.dio001",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard2.xml" }}
                        },
                        {
                            "System.dio002",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard3.xml" }}
                        },
                        {
                            "System.dio003",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard4.xml" }}
                        },
                        {
                            "System.dio004",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard5.xml" }}
                        },
                        {
                            "System.dio005",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard6.xml" }}
                        }
                    };
                    break;
                case 7:
                    ioCardDefineDict = new Dictionary<string, Dictionary<int, string>>
                    {
                        {
                            "System.dio000",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCardNew.xml" } }
                        },
                        {
                            "System.dio001",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard2.xml" }}
                        },
                        {
                            "System.dio002",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard3.xml" }}
                        },
                        {
                            "System.dio003",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard4.xml" }}
                        },
                        {
                            "System.dio004",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard5.xml" }}
                        },
                        {
                            "System.dio005",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard6.xml" }}
                        },
                        {
                            "System.dio006",
                            new Dictionary<int, string> {{0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineCard7.xml" }}
                        }
                    };
                    break;
                // Null, 0, negative values and counts above 7 all get just System.dio000 with
                // _ioDefine.xml.
                default:
                    ioCardDefineDict = new Dictionary<string, Dictionary<int, string>>
                {
                    {
                        "System.dio000",
                        new Dictionary<int, string> { { 0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefine.xml" } }
                    }
                };
                    break;
            }


            // Optional IO sources are appended only when their flags are true. A missing flag is
            // not equal to true, so the source is skipped.
            if (Singleton<DeviceDefineManager>.Instance.GetValue<bool>("MotionAxisInstalled") == true)
                ioCardDefineDict.Add("System.MotionAxis", new Dictionary<int, string> { { 0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineMotionAxis.xml" } });

            if (Singleton<DeviceDefineManager>.Instance.GetValue<bool>("PLCIoInstalled") == true)
                ioCardDefineDict.Add("System.MainPlc", new Dictionary<int, string> { { 0, $"{PathManager.GetCfgDir()}{SC.GetStringValue("System.DeviceType")}\\_ioDefineMainPlc.xml" } });

            // The IO provider receives the finished card map. The managers after it are
            // initialized in the order that follows.
            Singleton<IoProviderManager>.Instance.Initialize(ioCfgPath, ioCardDefineDict);
            Singleton<WaferManager>.Instance.Initialize();
            Singleton<CarrierManager>.Instance.Initialize();
            ((Entity)Singleton<DeviceEntity>.Instance).Initialize();
            // The device model is built for the EFEM under ModuleName.System. The DEVICE.GetDevice
            // lookups elsewhere rely on this call.
            Singleton<DeviceManager>.Instance.Initialize(PathManager.GetCfgDir() + "DeviceModelNew.xml", "EFEM", ModuleName.System, "", true);
        }



        #endregion
        #region 处理测试函数
        /// <summary>
        /// 测试此类的InitModuleDevice作用
        /// </summary>
        /// 
        public void GetSomeDevice()
        {
            // Looks up LP2, Robot, LL1 and CoolingBuffer1 by name, and traces for each whether the
            // lookup returned null.
            LoadPortBaseDevice d = DEVICE.GetDevice<LoadPortBaseDevice>("LP2");
            if (d == null) { Trace.WriteLine("暂无此设备"); } else { Trace.WriteLine("LP设备获取完毕"); }

            RobotBaseDevice r = DEVICE.GetDevice<RobotBaseDevice>("Robot");
            if (r == null) { Trace.WriteLine("暂无此设备"); } else { Trace.WriteLine("Robot设备获取完毕"); }

            LoadLockDevice ll = DEVICE.GetDevice<LoadLockDevice>("LL1");
            if (ll == null) { Trace.WriteLine("暂无此设备"); } else { Trace.WriteLine("LL1设备获取完毕"); }

            IoCoolingBuffer cb = DEVICE.GetDevice<IoCoolingBuffer>("CoolingBuffer1");
            if (cb == null) { Trace.WriteLine("暂无此设备"); } else { Trace.WriteLine("coolingBuffer1设备获取完毕"); }


        }

        public void StartCycle()
        {
            // Posts StartCycle with LP1 and LP2 as arguments, followed by an empty string.
            Singleton<RouteManager1>.Instance.PostMsg(RouteManager1.MSG.StartCycle, "LP1", "LP2", "");
        }

        #endregion
        #region IO
        private void GetIOCard()
        {
            // New collections are built on every call. Only DiItemList and DoItemList notify the
            // view when replaced.
            DiItemList = new ObservableCollection<NotifiableIoItem>();
            DoItemList = new ObservableCollection<NotifiableIoItem>();
            AiItemList = new ObservableCollection<NotifiableIoItem>();
            AoItemList = new ObservableCollection<NotifiableIoItem>();

            // Only card System.dio000 is read. AiItemList and AoItemList stay empty after each
            // refresh.
            List<DIAccessor> DIList = IO.GetDiList("System.dio000");
            foreach (DIAccessor item in DIList)
            {
                DiItemList.Add(new NotifiableIoItem()
                {
                    Name = item.Name,
                    Index = item.Index,
                    Description = item.Description,
                    BoolValue = item.Value,
                    Address = item.Addr,
                }
                );
            }


            // Digital outputs are copied with the same fields as inputs, and each value is a
            // snapshot taken at the time of the call.
            List<DOAccessor> DOList = IO.GetDoList("System.dio000");
            foreach (DOAccessor item in DOList)
            {
                DoItemList.Add(new NotifiableIoItem()
                {
                    Name = item.Name,
                    Index = item.Index,
                    Description = item.Description,
                    BoolValue = item.Value,
                    Address = item.Addr,
                }
                );
            }
        }
        /// <summary>
        /// DATA subscribers and view bindings both read through this property. The timer refresh
        /// replaces its value.
        /// </summary>
        public ObservableCollection<NotifiableIoItem> DiItemList
        {
            get => _diItemList;
            set
            {
                _diItemList = value;
                NotifyOfPropertyChange(() => DiItemList);

            }
        }
        public ObservableCollection<NotifiableIoItem> DoItemList
        {
            get => _doItemList;
            set
            {
                _doItemList = value;
                NotifyOfPropertyChange(() => DoItemList);

            }
        }
        /// <summary>
        /// These are plain auto-properties, so replacing them raises no change notification.
        /// </summary>
        public ObservableCollection<NotifiableIoItem> AiItemList { get; set; }

        public ObservableCollection<NotifiableIoItem> AoItemList { get; set; }
        private ObservableCollection<NotifiableIoItem> _diItemList;

        private ObservableCollection<NotifiableIoItem> _doItemList;
        #endregion
        #region SC
        public void GetSCTreeStatus()
        {
            // Groups config items by the first two segments of their path. Path "A" goes into the
            // Items of top node A. "A.B" and "A.B.C" both go under child B of node A.
            List<SCConfigItem> cfgItem = SC.GetItemList();

            Dictionary<string, TreeChildren> dic = new Dictionary<string, TreeChildren>();

            for (int i = 0; i < cfgItem.Count; i++)

            {
                TreeChildren treeChildren;

                // The dictionary maps a first segment to its top node, so each top node is created
                // only once, with its ShowItems command.
                if (!dic.ContainsKey(cfgItem[i].Path.Split('.')[0]))
                {

                    treeChildren = new TreeChildren(cfgItem[i].Path.Split('.')[0]);
                    treeChildren.ShowItems = new CommandBase(_showItems);
                    dic.Add(cfgItem[i].Path.Split('.')[0], treeChildren);
                }

                else
                {
                    dic.TryGetValue(cfgItem[i].Path.Split('.')[0], out treeChildren);
                }

                // Only the second segment is used for a child, and anything after it is ignored.
                if (cfgItem[i].Path.Contains("."))
                {
                    bool childFound = false;
                    TreeChildren subTree = new TreeChildren();
                    // Searches the existing children by name, so repeated second segments share
                    // one child node.
                    foreach (TreeChildren child in treeChildren.Children)
                    {
                        if (child.Name == cfgItem[i].Path.Split('.')[1])
                        {
                            subTree = child;
                            childFound = true;
                            break;
                        }
                    }
                    if (childFound == true)
                    {
                        subTree.Items.Add(cfgItem[i]);
                    }
                    else
                    {
                        // A new child gets the current item and its own ShowItems command before
                        // being attached.
                        subTree = new TreeChildren(cfgItem[i].Path.Split('.')[1]);
                        subTree.Items.Add(cfgItem[i]);
                        subTree.ShowItems = new CommandBase(_showItems);
                        treeChildren.Children.Add(subTree);
                    }

                }
                else
                {
                    // Items without a dot stay on the top node itself.
                    treeChildren.Items.Add(cfgItem[i]);

                }

            }

            // Attaches each top node to the root. Calling this method again would add the same
            // groups a second time.
            foreach (KeyValuePair<string, TreeChildren> pair in dic)
            {

                SCTree.Children.Add(pair.Value);
            }
        }
        #endregion
    }
}

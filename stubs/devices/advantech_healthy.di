# 替身输入: 健康、空闲的机台上研华卡 (System.dio000) 的输入位, 供 stubs/IO/BDaq.cs 读入 (复制为 /tmp/jetefem/advantech.di).
# 每行 "位号 值"; 位号 = Index in src/Config/Jet/_ioDefineCardNew.xml. 未列出的位为 0.
# 晶圆传感器按程序的读法为低有效 (RouteManager1.MapBuffer, InitRoutine.WaferSensorResetCreate: 0 = 有片), 故空机为 1.
0 1    # DI_WaterLeakSW: no leak (0 pauses the robot)
1 1    # DI_WaterFlowSW
2 1    # DI_GratingSensorIN1: light curtain clear (0 pauses the robot)
3 1    # DI_EFEMCSTDoorClosed
4 0    # DI_FFUAlarm
5 1    # DI_CDAPressureSW
6 1    # DI_VACPressureSW
7 1    # DI_IONCDAPressureSW
8 0    # DI_IONAlarmSignal
9 1    # DI_EFEMSideDoorClosed
10 1   # DI_PMASystemInterlock: LL1 ready for transfer
11 1   # DI_PMBSystemInterlock: LL2 ready for transfer
12 0   # DI_MaintenanceMode
13 1   # DI_EFEMPowerON
14 0   # DI_RobotTPUsing
15 0   # DI_RobotEMStoEFEM
16 1   # DI_RobotEnabletoEFEM
17 1   # DI_RobotRemotetoEFEM
18 1   # DI_RBReady
19 0   # DI_RobotError
20 1   # DI_RBNotExtendPMA
21 1   # DI_RBNotExtendPMB
22 1   # DI_RBNotExtendSMIF1
23 1   # DI_RBNotExtendSMIF2
24 1   # DI_RBUpperArmHaveWafer (low active: no wafer)
25 1   # DI_RBLowerArmHaveWafer (low active: no wafer)
26 0   # DI_SMIF1PodOpen
27 1   # DI_SMIF1PodPresent
28 1   # DI_SMIF1Ready
30 0   # DI_SMIF2PodOpen
31 1   # DI_SMIF2PodPresent
32 1   # DI_SMIF2Ready
34 1   # DI_CoolingStageSlot1WaferOn (low active: no wafer)
35 1   # DI_CoolingStageSlot2WaferOn
36 1   # DI_CoolingStageSlot3WaferOn
37 1   # DI_CoolingStageSlot4WaferOn
38 1   # DI_CoolingStageSlot5WaferOn
39 1   # DI_CoolingStageSlot6WaferOn
40 1   # DI_PreAlignerWaferOn (low active: no wafer)
41 1   # DI_LP1Presence: a carrier on LP1 (/tmp/jetefem/LP1.map)
42 1   # DI_LP1Placement
43 1   # DI_LP2Presence: a carrier on LP2 (/tmp/jetefem/LP2.map)
44 1   # DI_LP2Placement
45 1   # DI_LL1DoorIsOpen
46 1   # DI_LL2DoorIsOpen
47 1   # DI_AirPressureOkForRobot
48 1   # DI_AirPressureOkForLoadport
49 1   # DI_Robot2AlignerEnable
50 1   # DI_RobotNotExtendAligner

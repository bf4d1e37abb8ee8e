/*
 * Holds the shared enums and interfaces for the EFEM layer across several namespaces: IO and door
 * states, server connection callbacks, error flag sets, the command vocabulary and event types,
 * and the task contract. Each ErrorCheckList enum is marked Flags with one bit per member, so
 * codes combine with bitwise OR and test with HasFlag. ITask splits starting a command, through
 * Execute, from polling it, through Monitor.
 */
using briteDor.Devices.EFEM.Task;
using Aitex.Sorter.Common;
using MECF.Framework.Common.IOCore;
using System;

namespace briteDor.Devices
{
	/// <summary>
	/// Backed by byte, with only the two values 0 and 1 defined.
	/// </summary>
	public enum IOStatus : byte
	{
		关闭 = 0,
		打开 = 1,
	}
    public enum LoadLockDoorState
    {
        Opened,
        Closed,
        Unknown
    }
}
namespace briteDor.Devices.EFEM
{
	public interface IServerCallback
	{
        void OnConnected(string sessionId);
        void OnDisconnected(string sessionId);
        void OnReceived(string msg);
	}
}
namespace briteDor.Devices.EFEM.Task
{
	/// <summary>
	/// PODNG, PODMISMATCH, VAC_S and CLAMP_S also appear in ErrorCheckList2 with different bits
	/// (PODNG is 4096 here, 128 there), so values from the two sets are not interchangeable.
	/// </summary>
	[Flags]
	public enum ErrorCheckList3
	{
		MAP_S = 1,
		MAP_S1 = 2,
		MAP_S2 = 4,
		WAFLOST = 8,
		ALIGNNG = 16,
		DRIVER = 32,
		DRPOWERDOWN = 64,
		HARDWARE = 128,
		INTERNAL = 256,
		E84_TIMEOUTx = 512,
		E84_CS_VALID = 1024,
		READFAIL = 2048,
		PODNG = 4096,
		PODMISMATCH = 8192,
		VAC_S = 16384,
		CLAMP_S = 32768
	}
	[Flags]
	public enum ErrorCheckList2
	{
		RRTWAF = 1,
		CRSWAF = 2,
		THICKWAF = 4,
		THINWAF = 8,
		DBLWAF = 16,
		BAOWAF = 32,
		COMMAND = 64,
		PODNG = 128,
		PODMISMATCH = 256,
		VAC_S = 512,
		CLAMP_S = 1024,
		SAFTY = 2048,
		LOCKNG = 4096,
		UNLOCKNG = 8192,
		L_KEY_LK = 16384,
		L_KEY_UL = 32768
	}
	[Flags]
	public enum ErrorCheckList1
	{
		VAC = 1,
		AIR = 2,
		STALL = 4,
		TIMEOUT = 8,
		LIMIT = 16,
		SENSOR = 32,
		POSITION = 64,
		EMS = 128,
		COMM = 256,
		COMM2 = 512,
		VACON = 1024,
		VACOFF = 2048,
		CLAMPON = 4096,
		CLAMPOF = 8192
	}
}
namespace briteDor.Devices.EFEM
{
	public enum EfemCommand
	{
		READY,
		INIT,
		ORGSH,
		LOCK,
		UNLOCK,
		DOCK,
		UNDOCK,
		OPEN,
		CLOSE,
		WAFSH,
		MAPDT,
		LOAD,
		UNLOAD,
		GOTO,
		TRANS,
		CHANGE,
		MPNT,
		ALIGN,
		ALIGN2,
		LIFT,
		HOME,
		HOLD,
		RESTR,
		ABORT,
		EMS,
		ERROR,
		CLAMP,
		STATE,
		MODE,
		TRANSREQ,
		SIGOUT,
		SIGSTAT,
		EVENT,
		CSTID,
		USDEFINE,
		THICKNESS
	}
	public enum EfemCommandType
	{
		MOV,
		GET,
		SET,
		ACK
	}
	public enum EfemEventValue
	{
		ON,
		OFF
	}
	public enum EfemEventType
	{
		MAPDT = 1,
		TRANSREQ = 2,
		SYSTEM = 4,
		PORT = 8,
		PRS = 0x10,
		FFU = 0x20,
		CSTID = 0x21,
		ALL = 0x1000
	}
}
namespace briteDor.Devices.EFEM.Task
{
    public interface ITask
    {
        bool Execute(out string result, params string[] args);

        /// <summary>
        /// Returns a nullable bool, which gives a third result besides true and false.
        /// </summary>
        bool? Monitor(out string result, params string[] args);

        bool HasInfoMessage { get; set; }
    }
}

/*
 * Defines the flipper state enum; its fifteen members take values 0 through 14 in declared order.
 */
using briteDor.FSM;
using Common;

namespace briteDor.Devices.FLP
{
	public enum FlipperState
	{
		Init,
		Idle,
		Gripping,
		UnGripping,
		Turning,
		Homing,
		Error,
		UnKnown,
		Clampping,
		StartTransfer,
		TransferState,
		EndTransfer,
		TurnOverJog,
		TurnOverJogStop,
		TrunOver,
	}
}

/*
 * Lists the states a field controller can report, each with a fixed integer value and, for all but
 * Waiting, a display text supplied through a Description attribute.
 */
using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex;

[Scriptable]
public enum MercuryFieldControlState
{
	[Description("Off")]
	Off = 0,
	[Description("Ramping")]
	Ramping = 1,
	[Description("Settling")]
	Settling = 2,
	[Description("Ok")]
	Ok = 3,
	[Description("Fault")]
	Fault = 4,
	[Description("Persistent switch closing")]
	PersistentSwitchClosing = 5,
	[Description("Persistent switch opening")]
	PersistentSwitchOpening = 6,
	[Description("Matching magnet current")]
	MatchingCurrent = 7,
	[Description("Setting current to 0A")]
	CurrentToZero = 8,
	Waiting = 9
}

/*
 * Names the kinds of timer device; Unknown is the default value.
 */
namespace TalroVia
{
	public enum DeviceType { Unknown, MicrosecondTimer, UltrasonicTimer }
}

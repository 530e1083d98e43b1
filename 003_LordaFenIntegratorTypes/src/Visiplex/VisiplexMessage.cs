/*
 * Adds Visiplex fields to MessageBase, all kept as optional strings rather than parsed types.
 */
namespace LordaFen.Integrator.Types.Visiplex;
/// <summary>
/// Represents a Visiplex message.
/// </summary>
public class VisiplexMessage : MessageBase
{
	public string? Address { get; set; }
	/// <summary>
	/// Time and Date stay as raw strings, separate from the inherited MessageDateTimeUTC.
	/// </summary>
	public string? Time { get; set; }
	public string? Date { get; set; }
	public string? Mode { get; set; }
	public string? Type { get; set; }
	public string? Bitrate { get; set; }

}

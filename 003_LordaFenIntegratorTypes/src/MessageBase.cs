/*
 * Base for messages: a UTC timestamp, text, the machine's name and IP address, and an organization
 * ID.
 */
using System;

namespace LordaFen.Integrator.Types;
public abstract class MessageBase
{
	public DateTime MessageDateTimeUTC { get; set; }
	public string? Message { get; set; }
	public string? MachineName { get; set; }
	public string? MachineIPAddress { get; set; }
	public int OrganizationID { get; set; }
}

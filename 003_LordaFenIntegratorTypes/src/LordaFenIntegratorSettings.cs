/*
 * Holds the integrator's settings as a data contract in which every property is a [DataMember], so
 * all six take part in serialization. The constructor gives the starting values.
 */
using System.Runtime.Serialization;

namespace LordaFen.Integrator.Types;

#pragma warning disable CS8618  // allow null settable non-nullable properties
[DataContract]
public class LordaFenIntegratorSettings
{
    // Default Constructor
    public LordaFenIntegratorSettings() 
	{
		OrganizationID = 0;
        IntervalSeconds = 5;
        LordaFenIntegratorAPIURL = string.Empty;
        LastLineNumber = 0;
        LastFileDate = string.Empty;
    }

    [DataMember]
    public int OrganizationID { get; set; }

    [DataMember]
    public int IntervalSeconds { get; set; }

    [DataMember]
    public string LordaFenIntegratorAPIURL { get; set; }

    /// <summary>
    /// The constructor does not set this, so it stays null until assigned.
    /// </summary>
    [DataMember]
    public string VisiplexLogFilePath { get; set; }

	[DataMember]
	public long LastLineNumber { get; set; }

	[DataMember]
	public string LastFileDate { get; set; }

}
#pragma warning restore CS8618 // allow null settable non-nullable properties

/*
 * Holds the two argument lists read from the mod's launch file.
 */
using System.Runtime.Serialization;

[DataContract]
internal sealed class LaunchSettings
{
    [DataMember]
    public string[] arguments;

    [DataMember]
    public string[] vrArguments;
}

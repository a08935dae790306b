/*
 * Lists the sources a device identity can be derived from.
 */
namespace DorreRio.App.Models;

public enum DeviceIdentitySource
{
    Smbios,
    MachineGuid,
}

/*
 * Contracts for reading raw hardware identifiers and for resolving a device identity
 * asynchronously, optionally from a previous one.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using DorreRio.App.Models;

namespace DorreRio.App.Services;

public interface IDeviceHardwareReader
{
    string ReadSmbiosUuid();
    string ReadMachineGuid();
}

public interface IDeviceIdentityProvider
{
    Task<DeviceIdentity> ResolveAsync(DeviceIdentity? previous, CancellationToken cancellationToken);
}

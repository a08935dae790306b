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

public sealed class DeviceIdentityException(string message) : Exception(message);

/// <summary>
/// Reads the SMBIOS system UUID from the firmware table and the MachineGuid from the registry.
/// Either gives empty text where it can't be read.
/// </summary>
public sealed class WindowsDeviceHardwareReader : IDeviceHardwareReader
{
    private const uint RawSmbiosProvider = 0x52534D42; // 'RSMB'

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    public string ReadSmbiosUuid()
    {
        var size = GetSystemFirmwareTable(RawSmbiosProvider, 0, null, 0);
        if (size == 0) return "";
        var data = new byte[size];
        if (GetSystemFirmwareTable(RawSmbiosProvider, 0, data, size) != size || size < 8) return "";
        // The raw data starts with an 8-byte header. Each structure has a type, its formatted
        // length and a handle, then strings that end with a double zero. Type 1 (system) holds the
        // UUID at offset 8.
        var end = Math.Min(data.Length, 8 + BitConverter.ToInt32(data, 4));
        for (var index = 8; index + 4 <= end && data[index] != 127;)
        {
            int type = data[index], length = data[index + 1];
            if (length < 4) break;
            if (type == 1 && length >= 0x19 && index + 24 <= end) return new Guid(data.AsSpan(index + 8, 16)).ToString();
            var next = index + length;
            while (next + 1 < end && (data[next] != 0 || data[next + 1] != 0)) next++;
            index = next + 2;
        }
        return "";
    }

    public string ReadMachineGuid()
    {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? "";
    }
}

/// <summary>
/// Derives "win_" and 32 lowercase hex digits from the SMBIOS UUID, else from the MachineGuid. A
/// previous valid identity is kept while its source still gives it, or when neither can be read.
/// </summary>
public sealed class DeviceIdentityProvider(IDeviceHardwareReader? reader = null) : IDeviceIdentityProvider
{
    private readonly IDeviceHardwareReader reader = reader ?? new WindowsDeviceHardwareReader();

    public Task<DeviceIdentity> ResolveAsync(DeviceIdentity? previous, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var smbios = From(reader.ReadSmbiosUuid, DeviceIdentitySource.Smbios);
            var machine = From(reader.ReadMachineGuid, DeviceIdentitySource.MachineGuid);
            if (previous is { IsValid: true } && (previous == smbios || previous == machine || smbios is null && machine is null))
                return previous;
            return smbios ?? machine ?? throw new DeviceIdentityException("无法读取设备标识，请重新启动程序后重试。");
        }, cancellationToken);

    /// <summary>Blank, all-zero and all-F values are placeholders that firmware leaves unset.</summary>
    private static DeviceIdentity? From(Func<string> read, DeviceIdentitySource source)
    {
        string value;
        try { value = read().Trim().ToUpperInvariant(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException
            or System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
        if (value.Trim('0', 'F', '-').Length == 0) return null;
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return new DeviceIdentity("win_" + Convert.ToHexStringLower(hash.AsSpan(0, 16)), source);
    }
}

using System.Runtime.InteropServices;

namespace RemoteDesktop.Shared.Security;

// Native dependency self-check. Generates an identity and loads the bundled native libraries so a broken
// package fails loudly instead of surfacing as an opaque runtime crash.
public static class NativeDependencyCheck
{
    public static int Run()
    {
        try
        {
            using var identity = RemoteDesktop.Shared.Security.DeviceIdentity.Generate();
            if (identity.PublicKey.Length != 32)
            {
                throw new InvalidDataException("Invalid generated identity.");
            }

            foreach (var libraryName in new[] { "libsodium.dll" })
            {
                var path = Path.Combine(AppContext.BaseDirectory, libraryName);
                var handle = NativeLibrary.Load(path);
                NativeLibrary.Free(handle);
            }

            Console.WriteLine("NATIVE_DEPENDENCIES_OK");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"NATIVE_DEPENDENCIES_FAILED: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }
}

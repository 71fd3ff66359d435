namespace LanraLor.Host.Abstractions;



/// <summary>Stores opaque settings inside the current module and user scope.</summary>

public interface IScopedSettingsStore

{

    /// <summary>Reads a setting by name.</summary>

    bool TryRead(string name, out byte[]? value);



    /// <summary>Writes a setting by name.</summary>

    void WriteAtomically(string name, byte[] value);

}

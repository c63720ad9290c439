namespace PedsBuilder.Services.Rpf;

// SKELETON
public sealed class RpfBuilder
{
    public RpfFolder Root { get; } = new("");
    public byte[] Build() => throw new NotImplementedException();
    public void Save(string path) => File.WriteAllBytes(path, Build());
}

public sealed class RpfFolder(string name)
{
    public string Name { get; } = name;
    public void Add(string name, byte[] bytes, bool compress) => throw new NotImplementedException();
    public void AddResource(string name, byte[] bytes) => throw new NotImplementedException();
    public void AddStored(string name, byte[] stored, uint systemFlags, uint graphicsFlags) => throw new NotImplementedException();
    public void AddArchive(string name, byte[] bytes) => throw new NotImplementedException();
    public RpfFolder Folder(string name) => throw new NotImplementedException();
}

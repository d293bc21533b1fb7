using ATL;
using Xunit;

public unsafe class ModuleTests
{
    [Fact]
    public void HandleAndKeyOwnershipMoves()
    {
        CHandle source = new() { m_h = (void*)0x1234 }, target;
        Module.MoveConstructHandle(&target, &source);
        Assert.True(source.m_h == null);
        Assert.True(Module.DetachHandle(&target) == (void*)0x1234);
        Assert.True(target.m_h == null);

        CRegKey sourceKey = new() { m_hKey = (HKEY__*)0x5678 }, targetKey;
        Module.MoveConstructRegKey(&targetKey, &sourceKey);
        Assert.True(sourceKey.m_hKey == null);
        Assert.True(Module.DetachRegKey(&targetKey) == (HKEY__*)0x5678);
        Assert.True(targetKey.m_hKey == null);
    }
}

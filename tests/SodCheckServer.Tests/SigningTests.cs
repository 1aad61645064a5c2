using System;
using System.Text;
using Xunit;

public class SigningTests {
    [Fact]
    public void AGeneratedKeySignsTextThatVerifiesWithItsOwner() {
        var owner = new NativeInterop.DataBlock { Name = "Olena Koval", Title = "Acme Ltd" };
        var name = StandIn.NewKey("pass-1", owner);
        NativeInterop.ContextHandle info;
        // Reading the key makes it the default signer for the calls below.
        StandIn.Read(name, "pass-1", out info);
        Assert.Equal("Olena Koval", info.Comments);

        string signature;
        Assert.Equal(0, NativeInterop.ReadTextBlock("hello", out signature));
        NativeInterop.NativeResult signer;
        Assert.Equal(0, NativeInterop.OpenStreamNamed("hello", signature, out signer));
        Assert.True(signer.Succeeded);
        Assert.Equal("Olena Koval", signer.Version);
        // Changing one letter of the text must make verification fail.
        Assert.NotEqual(0, NativeInterop.OpenStreamNamed("hellO", signature, out signer));
    }
}

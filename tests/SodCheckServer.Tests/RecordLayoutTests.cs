using System;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

public class RecordLayoutTests {
    [Fact]
    public void ContextHandleReadsAFlagAndSeventeenStringPointersPacked() {
        // Sized for a 4-byte flag followed by 17 pointers with no gap: 4 + 17 × 8 = 140 bytes in a
        // 64-bit process.
        var block = new NativeInterop.NativeBuffer(140);
        var texts = new IntPtr[17];
        try {
            Marshal.WriteInt32(block.GetPointer(), 1);
            for(var i = 0; i < texts.Length; i++) {
                var bytes = Encoding.UTF8.GetBytes("field " + i + " ж\0");
                texts[i] = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, texts[i], bytes.Length);
                // Pointer i sits at 4 + i × IntPtr.Size, right after the flag. The handle
                // therefore has to read the record packed, not aligned.
                Marshal.WriteIntPtr(block.GetPointer(), 4 + i * IntPtr.Size, texts[i]);
            }
            var handle = new NativeInterop.ContextHandle(block.GetPointer());
            Assert.True(handle.Succeeded);
            Assert.Equal("field 0 ж", handle.Product);
            Assert.Equal("field 1 ж", handle.Company);
            Assert.Equal("field 16 ж", handle.Build);

            // With the flag cleared, the same pointers are ignored and the text comes back empty.
            Marshal.WriteInt32(block.GetPointer(), 0);
            Assert.Equal(string.Empty, new NativeInterop.ContextHandle(block.GetPointer()).Product);
        } finally {
            foreach(var text in texts) Marshal.FreeHGlobal(text);
            block.Dispose();
        }
    }
}

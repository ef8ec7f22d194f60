/*
 * Copies a native security descriptor into a managed FileSecurity. It checks validity first, reads
 * the descriptor's own byte length, copies exactly that many bytes, and parses them as binary
 * form.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

internal class SecurityDescriptorConverter
{
    [DllImport("Advapi32.dll", SetLastError = true)]
    private static extern bool MakeSelfRelativeSD(IntPtr absoluteDescriptor, byte[] selfRelativeDescriptor, ref int bufferLength);

    [DllImport("Advapi32.dll")]
    private static extern bool IsValidSecurityDescriptor(IntPtr securityDescriptor);

    [DllImport("Advapi32.dll")]
    private static extern int GetSecurityDescriptorLength(IntPtr securityDescriptor);

    public static FileSecurity ToFileSecurity(IntPtr securityDescriptor)
    {
        // The InvalidOperationException thrown here is caught and ignored by ListShares, which
        // leaves Security null.
        if (!IsValidSecurityDescriptor(securityDescriptor))
            throw new InvalidOperationException("Invalid security descriptor");

        int length = GetSecurityDescriptorLength(securityDescriptor);
        byte[] binaryForm = new byte[length];
        Marshal.Copy(securityDescriptor, binaryForm, 0, length);

        FileSecurity security = new FileSecurity();
        security.SetSecurityDescriptorBinaryForm(binaryForm);
        return security;
    }
}

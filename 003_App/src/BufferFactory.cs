/*
 * Builds a cim, preferring an m instance that passes a round-trip self-test. It falls back to a
 * new byp when that test fails or when construction or testing throws a non-critical exception. A
 * rejected m is disposed before null is returned, so only the instance handed back stays live.
 */
using System;

internal static class BufferFactory
{
    public static cim CreateSafeInstance()
    {
        return TryCreateNativeBuffer() ?? new byp();
    }

    private static cim TryCreateNativeBuffer()
    {
        m buffer = null;
        try
        {
            buffer = new m();
            if (!PassesSelfTest(buffer))
            {
                buffer.Dispose();
                return null;
            }

            return buffer;
        }
        catch (Exception ex) when (!IsCriticalException(ex))
        {
            if (buffer != null)
            {
                buffer.Dispose();
            }

            return null;
        }
    }

    /// <summary>
    /// Exceptions matched here fail TryCreateNativeBuffer's catch filter, so they propagate instead
    /// of falling back to byp.
    /// </summary>
    private static bool IsCriticalException(Exception ex)
    {
        return ex is System.Threading.ThreadAbortException || ex is System.Threading.ThreadInterruptedException;
    }

    private static bool PassesSelfTest(cim buffer)
    {
        // Writes 0, 130 and 255 at indices 0 to 2 and expects a count of 3, then reads each value
        // back. After the final call it expects a count of 0.
        byte[] pattern = new byte[] { 0, 130, 255 };
        for (int index = 0; index < pattern.Length; index++)
        {
            byte value = pattern[index];
            buffer.__n02946e2e06031194f4d99732(index, ref value);
        }

        if (buffer.__n45987fa20c309b6559de5727() != pattern.Length)
        {
            return false;
        }

        for (int index = 0; index < pattern.Length; index++)
        {
            byte value;
            buffer.__ncaf3870d88c177be38eda3e7(index, out value);
            if (value != pattern[index])
            {
                return false;
            }
        }

        buffer.__nee56c2a8fba5bb01d18b5d65();
        if (buffer.__n45987fa20c309b6559de5727() != 0)
        {
            return false;
        }

        return true;
    }
}

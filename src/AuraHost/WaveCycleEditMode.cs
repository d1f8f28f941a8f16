/*
 * Declares a three-member editing mode enum whose zero default is Amplitude.
 */
using System.Media;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using AuraHost.Services;

using AuraHost;
using System.Security.Cryptography;
using System.Text.Json;

namespace AuraHost
{
    internal enum WaveCycleEditMode
    {
        Amplitude,
        Pulse,
        ReadOnly
    }
}

/*
 * Pairs a batch of register writes with the playback position they apply at, and declares a value
 * record describing one tick of PCM activity.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Text.Json;
using System.Windows.Forms;

namespace AuraHost.Services
{
    internal sealed class VgmRegisterBatchApplied
    {
        public VgmRegisterBatchApplied(IReadOnlyList<RegisterWrite> writes, TimeSpan position)
        {
            // The list reference is kept as passed, without copying or null checks, so a null list
            // is stored as is.
            Writes = writes;
            Position = position;
        }

        public IReadOnlyList<RegisterWrite> Writes { get; }

        public TimeSpan Position { get; }
    }

    // One tick of PCM activity flowing through the transport timeline.
    internal readonly record struct VgmPcmActivity(PcmPlaybackPath Path, byte Level, bool Gate, int Lane = -1);
}

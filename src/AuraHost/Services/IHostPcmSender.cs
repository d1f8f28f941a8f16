/*
 * Sends host PCM sample lists, mono as 16-bit shorts or stereo as PcmStereo16Sample values, each
 * in a plain and a Fast form.
 */
namespace AuraHost.Services;

internal interface IHostPcmSender
{
    /// <summary>
    /// Each call takes a cancellation token and reports its outcome as a bool.
    /// </summary>
    Task<bool> SendHostPcm44kSamplesAsync(IReadOnlyList<short> samples, CancellationToken cancellationToken);
    Task<bool> SendHostPcm44kSamplesFastAsync(IReadOnlyList<short> samples, CancellationToken cancellationToken);
    Task<bool> SendHostPcmStereo44kSamplesAsync(IReadOnlyList<PcmStereo16Sample> samples, CancellationToken cancellationToken);
    Task<bool> SendHostPcmStereo44kSamplesFastAsync(IReadOnlyList<PcmStereo16Sample> samples, CancellationToken cancellationToken);
}

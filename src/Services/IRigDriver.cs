/*
 * Declares the asynchronous contract a radio driver implements, covering the connection lifecycle,
 * push-to-talk, frequency, mode, tuning and CW keying. Implementations are released through
 * IAsyncDisposable, and every command except DisconnectAsync accepts a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorviVel.StationBridge.Services;

internal interface IRigDriver : IAsyncDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken);
    Task DisconnectAsync();
    Task SetPttAsync(bool on, CancellationToken cancellationToken);
    /// <summary>
    /// Frequency is given in whole hertz; a long holds values past int's roughly 2.1 GHz limit.
    /// </summary>
    Task SetFrequencyAsync(long frequencyHz, CancellationToken cancellationToken);
    Task SetModeAsync(string mode, CancellationToken cancellationToken);
    Task TuneAsync(CancellationToken cancellationToken);
    Task SendCwAsync(string text, CancellationToken cancellationToken);
    Task SetCwSpeedAsync(int wpm, CancellationToken cancellationToken);
    Task StopCwAsync(CancellationToken cancellationToken);
}

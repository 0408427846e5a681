/*
 * Keeps a persistent TCP link to a multiroom audio device and mirrors its general and per-zone
 * state. Configure starts RunAsync on a pool task, and each successful connect runs
 * RunConnectionAsync. That method starts a read loop, a queue-draining write loop, a keep-alive
 * loop and a zone-info fallback, and the link ends when any of the first three finishes. Received
 * bytes pass through SavageFrameParser, and HandleFrame dispatches each frame by its command byte
 * into the shared zone array and device fields under _lock, raising StateChanged or ZoneChanged
 * after the lock is released. Public zone operations enqueue a command and update local state only
 * when the enqueue succeeds, so nothing is queued while disconnected or while CommandsAllowed
 * refuses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Savage.Core
{
    /// <summary>
    /// Cliente TCP persistente do multiroom: uma tarefa de conexão que reconecta com backoff,
    /// escritora serializada por fila, parser de quadros e keep-alive que derruba a conexão
    /// após silêncio.
    /// </summary>
    public sealed class SavageController : IDisposable
    {
        // ---------- parâmetros ----------

        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Backoff starts here, doubles after each failed wait up to ReconnectMax, and returns to
        /// this value after any successful connect; with the defaults the waits are 5, 10, 20, 40,
        /// 60, 60 s.
        /// </summary>
        public TimeSpan ReconnectMin { get; set; } = TimeSpan.FromSeconds(5);

        public TimeSpan ReconnectMax { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Intervalo entre leituras de geral.</summary>
        public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Quantos intervalos de keep-alive o multiroom pode ficar calado antes de a conexão ser tida como morta.</summary>
        public int SilentKeepAlivesBeforeReconnect { get; set; } = 3;

        /// <summary>Espera pela resposta de "Info Zonas" antes de cair na varredura por zona.</summary>
        public TimeSpan ZoneInfoTimeout { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>Gap após cada comando.</summary>
        public int CommandGapMs { get; set; } = SavageProtocol.DefaultDelayMs;

        /// <summary>Espera após ligar a alimentação — o aparelho demora a estabilizar.</summary>
        public int PowerOnDelayMs { get; set; } = SavageProtocol.PowerOnDelayMs;

        /// <summary>
        /// Checked by Allowed before every enqueue and on each keep-alive tick; a null delegate
        /// counts as allowed and a throwing one as refused.
        /// </summary>
        public Func<bool> CommandsAllowed { get; set; } = () => true;

        /// <summary>
        /// Slots 1..MaxZones are filled here; index 0 of _zones is never used, so zone numbers
        /// index the array directly.
        /// </summary>
        public SavageController(Action<string> log)
        {
            _log = log;
            for (int z = 1; z <= SavageProtocol.MaxZones; z++)
            {
                _zones[z] = new ZoneState(z);
            }
        }

        /// <summary>
        /// When true, muting the last active zone in SetZonePower does not queue a power-off.
        /// </summary>
        public bool AlwaysOn { get; set; }

        /// <summary>
        /// Raised for connection state, error, retry, power, firmware and zone-count changes;
        /// handlers run synchronously on the calling thread or the read loop, so a slow handler
        /// delays frame handling.
        /// </summary>
        public event Action StateChanged;

        /// <summary>
        /// Carries the 1-based zone number; raised after every zone frame and local zone update,
        /// even when no value changed.
        /// </summary>
        public event Action<int> ZoneChanged;

        // ---------- estado observável ----------

        public SavageState State { get { lock (_lock) return _state; } }

        public bool IsOnline { get { return State == SavageState.Online; } }

        public string Host { get { lock (_lock) return _host; } }

        public int Port { get { lock (_lock) return _port; } }

        public string LastError { get { lock (_lock) return _lastError; } }

        public int RetrySeconds { get { lock (_lock) return _retrySeconds; } }

        /// <summary>Liga/desliga da alimentação do aparelho; null até a primeira leitura.</summary>
        public bool? DevicePowerOn { get { lock (_lock) return _powerOn; } }

        public string Firmware { get { lock (_lock) return _firmware; } }

        public int ZoneCount { get { lock (_lock) return _zoneCount; } }

        public int InputCount { get { lock (_lock) return _inputCount; } }

        /// <summary>Cópia do estado de uma zona (1..6).</summary>
        public ZoneState Zone(int zone)
        {
            lock (_lock)
            {
                // Returns a clone so callers cannot mutate the shared zone object; zones outside
                // 1..6 give null.
                return zone >= 1 && zone <= SavageProtocol.MaxZones ? _zones[zone].Clone() : null;
            }
        }

        public bool IsZoneOn(int zone)
        {
            lock (_lock)
            {
                // Out-of-range zones are reported as off rather than throwing.
                return zone >= 1 && zone <= SavageProtocol.MaxZones && ZoneOn(_zones[zone]);
            }
        }

        /// <summary>Zona ligada: aparelho não desligado, sem mute e sem falha reportada pelo aparelho.</summary>
        private bool ZoneOn(ZoneState z)
        {
            // Power that is still unknown (null) counts as on; only status 0 or 6 counts as OK, so
            // a protection status makes the zone read as off even when unmuted.
            return _powerOn != false && !z.Muted && z.StatusOk;
        }

        /// <summary>Fixa a quantidade de zonas conhecidas.</summary>
        public void SetKnownZoneCount(int count)
        {
            lock (_lock)
            {
                // Clamped to 0..6; 0 means unknown, and the read paths then fall back to all six
                // zones.
                _zoneCount = SavageProtocol.Clamp(count, 0, SavageProtocol.MaxZones);
            }
        }

        // ---------- ciclo de vida ----------

        public void Configure(string host, int port)
        {
            // A null host becomes empty, and surrounding spaces are removed before comparison.
            host = (host ?? string.Empty).Trim();
            lock (_lock)
            {
                // After Dispose, configuration is ignored and nothing is started.
                if (_disposed)
                {
                    return;
                }

                // A non-null _runCts means a run is active, so the same address leaves it running
                // untouched.
                if (_runCts != null && host == _host && port == _port)
                {
                    return;
                }
            }

            // Stop runs outside the lock because it waits up to 5 s for the run task, and that
            // task takes the same lock in SetState.
            Stop();

            lock (_lock)
            {
                _host = host;
                _port = port;

                // An empty host stays stopped in the NotConfigured state that Stop just set.
                if (host.Length == 0)
                {
                    return;
                }

                // Each run gets its own token source, and RunAsync receives the host and port
                // values rather than reading the fields.
                _runCts = new CancellationTokenSource();
                var ct = _runCts.Token;
                _runTask = Task.Run(() => RunAsync(host, port, ct));
            }
        }

        /// <summary>Recomeça com o último endereço configurado.</summary>
        public void Restart()
        {
            string host;
            int port;
            lock (_lock)
            {
                host = _host;
                port = _port;
            }

            // Stop clears _runCts first, so the same-address shortcut in Configure cannot skip the
            // restart.
            Stop();
            Configure(host, port);
        }

        public void Stop()
        {
            CancellationTokenSource cts;
            Task task;
            lock (_lock)
            {
                cts = _runCts;
                task = _runTask;
                // Clearing _runCts under the lock makes concurrent Configure calls see no active
                // run.
                _runCts = null;
            }

            // Nothing was running, so only the public state is reset.
            if (cts == null)
            {
                SetState(SavageState.NotConfigured, null, 0);
                return;
            }

            cts.Cancel();
            try
            {
                // Waits at most 5 s; exceptions from the run task are swallowed.
                task.Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }

            cts.Dispose();
            // NotConfigured is set after the wait so it is the final state once the run has ended.
            SetState(SavageState.NotConfigured, null, 0);
        }

        // ---------- loop de conexão ----------

        private async Task RunAsync(string host, int port, CancellationToken ct)
        {
            var backoff = ReconnectMin;

            while (!ct.IsCancellationRequested)
            {
                SetState(SavageState.Connecting, null, 0);

                // A new client is created per attempt; NoDelay disables Nagle batching so short
                // frames go out at once.
                var tcp = new TcpClient { NoDelay = true };
                string error = null;
                try
                {
                    var connect = tcp.ConnectAsync(host, port);
                    // ConnectAsync takes no timeout here, so it is raced against a delay; a
                    // cancelled token also ends the delay first, and the resulting
                    // TimeoutException falls into the bare catch below.
                    if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout, ct)).ConfigureAwait(false) != connect)
                    {
                        throw new TimeoutException("tempo de conexão esgotado");
                    }

                    await connect.ConfigureAwait(false);

                    try
                    {
                        // OS-level TCP keep-alive is best effort; failure to set it is ignored,
                        // and the application keep-alive still applies.
                        tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    }
                    catch
                    {
                    }

                    // Backoff resets only after a connect actually succeeds, not after a failed
                    // attempt.
                    backoff = ReconnectMin;
                    error = await RunConnectionAsync(tcp.GetStream(), ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // An aggregated failure reports its first inner message; e.g. a refused
                    // connection reports the socket error text.
                    error = ex is AggregateException agg && agg.InnerException != null ? agg.InnerException.Message : ex.Message;
                }
                catch
                {
                }
                finally
                {
                    // Closing the client and clearing _connected makes Enqueue drop commands until
                    // the next connection is up.
                    tcp.Close();
                    lock (_lock)
                    {
                        _connected = false;
                    }
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // Whole seconds rounded up, published as RetrySeconds; e.g. a 5 s backoff gives 5.
                var seconds = (int)Math.Ceiling(backoff.TotalSeconds);
                Log("Savage desconectado (" + (error ?? "?") + "), nova tentativa em " + seconds + " s");
                SetState(SavageState.Disconnected, error, seconds);

                try
                {
                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Doubling is capped by ReconnectMax in ticks; e.g. 40 s becomes 60 s, not 80 s.
                backoff = TimeSpan.FromTicks(Math.Min(ReconnectMax.Ticks, backoff.Ticks * 2));
            }
        }

        /// <summary>Trabalha uma conexão até ela cair; devolve o motivo da queda.</summary>
        private async Task<string> RunConnectionAsync(System.IO.Stream stream, CancellationToken ct)
        {
            // Descarta comandos pendentes de uma conexão anterior
            SavageCommand dropped;
            // Commands queued for a previous link are discarded; the semaphore may keep matching
            // releases, which is why the writer tolerates an empty queue.
            while (_queue.TryDequeue(out dropped))
            {
            }

            // Parser, silence timer, zone-info flag and ignore flags are reset together;
            // _connected must be true before the first Enqueue below or those reads would be
            // dropped.
            lock (_lock)
            {
                _parser.Clear();
                _lastReceive = DateTime.UtcNow;
                _zoneInfoReceived = false;
                _connected = true;
                Array.Clear(_ignoreNextStatus, 0, _ignoreNextStatus.Length);
            }

            Log("Savage conectado em " + Host + ":" + Port);
            // An empty, non-null error clears LastError in SetState.
            SetState(SavageState.Online, string.Empty, 0);

            // The linked source lets one finished loop cancel its siblings without cancelling the
            // whole run.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                var readTask = ReadLoopAsync(stream, linked.Token);
                var writeTask = WriteLoopAsync(stream, linked.Token);
                var keepAlive = KeepAliveLoopAsync(linked.Token);
                // The fallback is left out of WhenAny, so it ending early never drops the link.
                var zoneInfo = ZoneInfoFallbackAsync(linked.Token);

                // These first reads are queued after the loops start, so the writer is already
                // waiting on the semaphore.
                Enqueue(SavageProtocol.ReadGeneral());
                Enqueue(SavageProtocol.ReadZoneInfo());

                // Read ends on EOF or socket error, write on an IO error, keep-alive on prolonged
                // silence; all three also end when the run is cancelled.
                var finished = await Task.WhenAny(readTask, writeTask, keepAlive).ConfigureAwait(false);
                linked.Cancel();

                try
                {
                    // Waits for every loop to stop, ignoring their exceptions, before the stream
                    // is abandoned.
                    await Task.WhenAll(readTask, writeTask, keepAlive, zoneInfo).ConfigureAwait(false);
                }
                catch
                {
                }

                // A faulted task gives its first inner message; a task that ended normally or by
                // cancellation has no Exception and yields the fixed text.
                return finished.Exception?.InnerException?.Message ?? "conexão fechada";
            }
        }

        private async Task ReadLoopAsync(System.IO.Stream stream, CancellationToken ct)
        {
            var buffer = new byte[512];
            // Disposing the stream on cancellation ends a read blocked on the socket even when the
            // token alone would not.
            using (ct.Register(() => stream.Dispose()))
            {
                while (!ct.IsCancellationRequested)
                {
                    int read;
                    try
                    {
                        read = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException) when (ct.IsCancellationRequested)
                    {
                        // A dispose caused by cancellation is a normal exit, not a failure.
                        return;
                    }

                    if (read <= 0)
                    {
                        // Zero bytes means the peer closed; throwing makes this message the
                        // reported reason.
                        throw new System.IO.IOException("conexão fechada pelo multiroom");
                    }

                    IList<byte[]> frames;
                    lock (_lock)
                    {
                        // Any received bytes refresh the silence timer, even if they do not
                        // complete a frame.
                        _lastReceive = DateTime.UtcNow;
                        frames = _parser.Push(buffer, 0, read);
                    }

                    foreach (var frame in frames)
                    {
                        try
                        {
                            // Frames are handled outside the lock; a failing frame is logged and
                            // the remaining frames still run.
                            HandleFrame(frame);
                        }
                        catch (Exception ex)
                        {
                            Log("Erro ao tratar " + SavageProtocol.Hex(frame) + ": " + ex.Message);
                        }
                    }
                }
            }
        }

        private async Task WriteLoopAsync(System.IO.Stream stream, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Each Enqueue releases once, so the writer wakes once per queued command.
                await _signal.WaitAsync(ct).ConfigureAwait(false);
                SavageCommand cmd;
                if (!_queue.TryDequeue(out cmd))
                {
                    // A release can outlive its command after the queue is drained on reconnect;
                    // the loop just waits again.
                    continue;
                }

                await stream.WriteAsync(cmd.Bytes, 0, cmd.Bytes.Length, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);

                // Only commands whose own delay reaches PowerOnDelayMs (PowerOn among the shown
                // builders) use the long gap, otherwise CommandGapMs; e.g. PowerOn waits 8000 ms
                // and ZoneMute 150 ms, and nothing else is written meanwhile.
                int gap = cmd.DelayMs >= SavageProtocol.PowerOnDelayMs ? PowerOnDelayMs : CommandGapMs;
                if (gap > 0)
                {
                    await Task.Delay(gap, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Keep-alive periódico; mata a conexão se o multiroom não responder.</summary>
        private async Task KeepAliveLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // The first check comes one full interval after connecting.
                await Task.Delay(KeepAliveInterval, ct).ConfigureAwait(false);

                if (!Allowed())
                {
                    // No reads are sent while commands are refused, so the silence is counted
                    // again from here.
                    lock (_lock)
                    {
                        _lastReceive = DateTime.UtcNow;
                    }

                    continue;
                }

                DateTime lastReceive;
                lock (_lock)
                {
                    lastReceive = _lastReceive;
                }

                // The limit is interval times count, 60 s × 3 = 180 s with the defaults; since a
                // general read is queued every interval, a live device normally resets the timer
                // well before that.
                if (DateTime.UtcNow - lastReceive > TimeSpan.FromTicks(KeepAliveInterval.Ticks * SilentKeepAlivesBeforeReconnect))
                {
                    throw new TimeoutException("multiroom sem resposta");
                }

                // Refused here when not connected or not allowed; the keep-alive then just keeps
                // timing silence.
                Enqueue(SavageProtocol.ReadGeneral());
            }
        }

        /// <summary>Se "Info Zonas" não responder a tempo, lê as zonas uma a uma.</summary>
        private async Task ZoneInfoFallbackAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(ZoneInfoTimeout, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation before the timeout ends the fallback quietly.
                return;
            }

            int count;
            lock (_lock)
            {
                // A zone-info reply queues its own zone reads, so the fallback does nothing.
                if (_zoneInfoReceived)
                {
                    return;
                }

                // A count already learned from zone replies is used; otherwise all six zones are
                // read.
                count = _zoneCount > 0 ? _zoneCount : SavageProtocol.MaxZones;
            }

            Log("Info Zonas sem resposta, lendo " + count + " zonas");
            for (int z = 1; z <= count; z++)
            {
                Enqueue(SavageProtocol.ReadZone(z));
            }
        }

        private bool Allowed()
        {
            try
            {
                // A throwing delegate is treated as refusal so a faulty check never lets commands
                // through.
                return CommandsAllowed == null || CommandsAllowed();
            }
            catch
            {
                return false;
            }
        }

        // ---------- envio ----------

        /// <summary>Enfileira p/ ser escrito; false se descartado (não permitido ou sem conexão).</summary>
        private bool Enqueue(SavageCommand cmd)
        {
            if (!Allowed())
            {
                // Callers use this false to skip their local state update.
                return false;
            }

            lock (_lock)
            {
                if (!_connected)
                {
                    return false;
                }
            }

            // The command is queued before the release so the woken writer finds it.
            _queue.Enqueue(cmd);
            _signal.Release();
            return true;
        }

        // ---------- recepção ----------

        internal void HandleFrame(byte[] f)
        {
            // Parser frames are at least 3 bytes long (MinLength), so the command byte is present;
            // unknown commands are ignored.
            byte cmd = f[2];
            switch (cmd)
            {
                case SavageProtocol.RespReadGeneral:
                case SavageProtocol.StatusGeneral:
                    HandleGeneral(f);
                    break;

                case SavageProtocol.RespReadZone:
                case SavageProtocol.RespWriteZone:
                case SavageProtocol.StatusZone:
                    HandleZone(f, cmd);
                    break;

                case SavageProtocol.RespAllVolumes:
                    HandleAllVolumes(f);
                    break;

                case SavageProtocol.RespWriteVolume:
                    // A volume confirmation changes no state itself; it only marks zones 1..6 so
                    // their next status frame is skipped.
                    if (f.Length >= 4 && f[3] >= 1 && f[3] <= SavageProtocol.MaxZones)
                    {
                        lock (_lock)
                        {
                            _ignoreNextStatus[f[3]] = true;
                        }
                    }

                    break;

                case SavageProtocol.RespZoneInfo:
                    HandleZoneInfo(f);
                    break;
            }
        }

        /// <summary>Geral: versão e estado do aparelho.</summary>
        private void HandleGeneral(byte[] f)
        {
            // Needs the header plus three version bytes and the power byte.
            if (f.Length < 7)
            {
                return;
            }

            // Version bytes 1, 2 and 3 give "1.2.3".
            var firmware = f[3] + "." + f[4] + "." + f[5];
            // Only a power byte of 1 means on; any other value means off.
            var power = f[6] == 1;

            bool changed;
            lock (_lock)
            {
                // The first general frame always counts as changed because _powerOn starts null.
                changed = firmware != _firmware || _powerOn != power;
                _firmware = firmware;
                _powerOn = power;
            }

            if (changed)
            {
                StateChanged?.Invoke();
                // Zone on/off depends on device power, so every zone is re-announced.
                RaiseAllZones();
            }
        }

        private void HandleZone(byte[] f, byte msg)
        {
            // Needs 13 bytes, through the status byte at index 12.
            if (f.Length < 13)
            {
                return;
            }

            int zone = f[3];
            if (zone < 1 || zone > SavageProtocol.MaxZones)
            {
                return;
            }

            bool modelChanged = false;
            lock (_lock)
            {
                // Após a confirmação de um set de volume, o próximo status desta zona é ignorado
                if ((msg == SavageProtocol.RespWriteZone || msg == SavageProtocol.StatusZone) && _ignoreNextStatus[zone])
                {
                    _ignoreNextStatus[zone] = false;
                    return;
                }

                var z = _zones[zone];
                z.Known = true;
                // Volume is clamped to 0..100; bytes 5 and 7 are not read.
                z.Volume = SavageProtocol.Clamp(f[4], SavageProtocol.MinVolume, SavageProtocol.MaxVolume);
                z.Muted = f[6] == 1;
                // EQ bytes are two's complement; e.g. 246 decodes to -10.
                z.Treble = SavageProtocol.ByteToEq(f[8]);
                z.Mid = SavageProtocol.ByteToEq(f[9]);
                z.Bass = SavageProtocol.ByteToEq(f[10]);
                // Device inputs 0..5 become 1..6; e.g. 2 becomes 3, and 6 or more becomes 0
                // (unknown).
                z.Input = f[11] < SavageProtocol.MaxInputs ? f[11] + 1 : 0;
                z.Status = f[12];

                // Modelo desconhecido: a zona acusa presença pela própria resposta
                if (!_zoneInfoReceived && zone > _zoneCount)
                {
                    _zoneCount = zone;
                    modelChanged = true;
                }
            }

            if (modelChanged)
            {
                StateChanged?.Invoke();
            }

            ZoneChanged?.Invoke(zone);
        }

        /// <summary>Volume e mute de todas as zonas num quadro só (0x90).</summary>
        private void HandleAllVolumes(byte[] f)
        {
            var changed = new List<int>();
            lock (_lock)
            {
                // The zone count bounds the loop; unknown counts parse pairs for all six zones.
                int count = _zoneCount > 0 ? _zoneCount : SavageProtocol.MaxZones;
                for (int z = 1; z <= count; z++)
                {
                    // Zone z uses bytes 3+2(z-1) and the next one; zone 1 uses bytes 3 and 4, zone
                    // 3 bytes 7 and 8.
                    int i = 3 + ((z - 1) * 2);
                    // Stops at the first incomplete pair; zones after it keep their old values.
                    if (i + 1 >= f.Length)
                    {
                        break;
                    }

                    _zones[z].Volume = SavageProtocol.Clamp(f[i], SavageProtocol.MinVolume, SavageProtocol.MaxVolume);
                    _zones[z].Muted = f[i + 1] == 1;
                    changed.Add(z);
                }
            }

            foreach (var zone in changed)
            {
                ZoneChanged?.Invoke(zone);
            }
        }

        /// <summary>0x98 — quantidade de entradas e de zonas do modelo; em seguida lê cada zona.</summary>
        private void HandleZoneInfo(byte[] f)
        {
            if (f.Length < 5)
            {
                return;
            }

            // The input count is stored unclamped; the zone count is limited to 0..6.
            int inputs = f[3];
            int zones = SavageProtocol.Clamp(f[4], 0, SavageProtocol.MaxZones);

            bool changed;
            lock (_lock)
            {
                changed = zones != _zoneCount || inputs != _inputCount;
                // The flag is set even when nothing changed, which stops the timed fallback.
                _zoneInfoReceived = true;
                _zoneCount = zones;
                _inputCount = inputs;
            }

            Log("Modelo detectado: " + zones + " zonas / " + inputs + " entradas");

            if (changed)
            {
                StateChanged?.Invoke();
            }

            // One read per reported zone; a reported count of 0 queues none.
            for (int z = 1; z <= zones; z++)
            {
                Enqueue(SavageProtocol.ReadZone(z));
            }
        }

        private void RaiseAllZones()
        {
            // An unknown count raises all MaxZones zones, as the reads do.
            int count = ZoneCount > 0 ? ZoneCount : SavageProtocol.MaxZones;
            for (int z = 1; z <= count; z++)
            {
                ZoneChanged?.Invoke(z);
            }
        }

        // ---------- operações de zona ----------

        /// <summary>Liga o aparelho.</summary>
        public bool PowerOn()
        {
            // Local power is set optimistically only once queued; a later general frame can
            // correct it.
            if (!Enqueue(SavageProtocol.PowerOn()))
            {
                return false;
            }

            SetPower(true);
            return true;
        }

        /// <summary>Desliga o aparelho.</summary>
        public bool PowerOff()
        {
            if (!Enqueue(SavageProtocol.PowerOff()))
            {
                return false;
            }

            SetPower(false);
            return true;
        }

        /// <summary>
        /// Liga = MUTE OFF (acendendo o aparelho antes, se preciso); desliga = MUTE ON e,
        /// se nenhuma zona ficou ligada e <see cref="AlwaysOn"/> é false, derruba o aparelho.
        /// </summary>
        public bool SetZonePower(int zone, bool on)
        {
            // The zone is checked before any builder runs, because the protocol builders throw for
            // zones outside 1..6.
            if (!ValidZone(zone) || !Allowed())
            {
                return false;
            }

            if (on)
            {
                // Unknown power (null) also triggers PowerOn; its 8 s gap delays the mute-off
                // behind it, and a refused PowerOn aborts without unmuting.
                if (DevicePowerOn != true && !PowerOn())
                {
                    return false;
                }

                if (!Enqueue(SavageProtocol.ZoneMute(zone, false)))
                {
                    return false;
                }

                UpdateZone(zone, z => z.Muted = false);
                return true;
            }

            if (!Enqueue(SavageProtocol.ZoneMute(zone, true)))
            {
                return false;
            }

            UpdateZone(zone, z => z.Muted = true);

            bool anyOn;
            lock (_lock)
            {
                // Zones 1 through the known count are checked; with an unknown count (0) only zone
                // 1 is considered.
                anyOn = Enumerable.Range(1, Math.Max(_zoneCount, 1)).Any(i => ZoneOn(_zones[i]));
            }

            // Power-off is skipped when power is already known off; unknown power still gets it.
            if (!AlwaysOn && !anyOn && DevicePowerOn != false)
            {
                PowerOff();
            }

            return true;
        }

        public bool SetVolume(int zone, int level)
        {
            // Clamped before both the command and the local copy; e.g. 150 becomes 100.
            level = SavageProtocol.Clamp(level, SavageProtocol.MinVolume, SavageProtocol.MaxVolume);
            if (!ValidZone(zone) || !Enqueue(SavageProtocol.SetVolume(zone, level)))
            {
                return false;
            }

            UpdateZone(zone, z => z.Volume = level);
            return true;
        }

        public bool VolumeStep(int zone, bool up)
        {
            if (!ValidZone(zone) || !Enqueue(SavageProtocol.PulseVolume(zone, up)))
            {
                return false;
            }

            // The local value is an estimate of one step, clamped; e.g. stepping up from 100 stays
            // at 100.
            UpdateZone(zone, z => z.Volume = SavageProtocol.Clamp(
                z.Volume + (up ? 1 : -1), SavageProtocol.MinVolume, SavageProtocol.MaxVolume));
            return true;
        }

        public bool SetInput(int zone, int input)
        {
            // Inputs outside 1..6 are rejected here rather than clamped by the builder.
            if (!ValidZone(zone) || input < 1 || input > SavageProtocol.MaxInputs
                || !Enqueue(SavageProtocol.SetInput(zone, input)))
            {
                return false;
            }

            UpdateZone(zone, z => z.Input = input);
            return true;
        }

        public bool SetBass(int zone, int level) { return SetEq(zone, level, SavageProtocol.SetBass, (z, v) => z.Bass = v); }

        public bool SetMid(int zone, int level) { return SetEq(zone, level, SavageProtocol.SetMid, (z, v) => z.Mid = v); }

        public bool SetTreble(int zone, int level) { return SetEq(zone, level, SavageProtocol.SetTreble, (z, v) => z.Treble = v); }

        private bool SetEq(int zone, int level, Func<int, int, SavageCommand> build, Action<ZoneState, int> apply)
        {
            // Clamped to -50..50; e.g. -70 becomes -50, sent as byte 206 by EqToByte.
            level = SavageProtocol.Clamp(level, SavageProtocol.MinEq, SavageProtocol.MaxEq);
            if (!ValidZone(zone) || !Enqueue(build(zone, level)))
            {
                return false;
            }

            UpdateZone(zone, z => apply(z, level));
            return true;
        }

        /// <summary>Releitura completa: geral + todas as zonas.</summary>
        public bool RefreshAll()
        {
            // If the general read is refused, no zone reads are queued and false is returned.
            if (!Enqueue(SavageProtocol.ReadGeneral()))
            {
                return false;
            }

            int count = ZoneCount > 0 ? ZoneCount : SavageProtocol.MaxZones;
            for (int z = 1; z <= count; z++)
            {
                // Results of the individual zone enqueues are ignored; true only reports the
                // general read.
                Enqueue(SavageProtocol.ReadZone(z));
            }

            return true;
        }

        private static bool ValidZone(int zone)
        {
            return zone >= 1 && zone <= SavageProtocol.MaxZones;
        }

        private void UpdateZone(int zone, Action<ZoneState> change)
        {
            lock (_lock)
            {
                // The change runs under the lock; callers must pass a zone already validated,
                // since it indexes _zones directly.
                change(_zones[zone]);
            }

            ZoneChanged?.Invoke(zone);
        }

        private void SetPower(bool on)
        {
            bool changed;
            lock (_lock)
            {
                // The event fires only on a real change, including from unknown to a value.
                changed = _powerOn != on;
                _powerOn = on;
            }

            if (changed)
            {
                StateChanged?.Invoke();
                RaiseAllZones();
            }
        }

        // ---------- estado interno ----------

        private void SetState(SavageState state, string error, int retrySeconds)
        {
            bool changed;
            lock (_lock)
            {
                // A null error leaves LastError untouched and is not a change; e.g. Connecting
                // keeps showing the previous failure while reconnecting.
                changed = _state != state || _retrySeconds != retrySeconds
                    || (error != null && error != _lastError);
                _state = state;
                _retrySeconds = retrySeconds;
                if (error != null)
                {
                    _lastError = error;
                }
            }

            if (changed)
            {
                StateChanged?.Invoke();
            }
        }

        private void Log(string message)
        {
            try
            {
                // Errors from the log sink are swallowed so logging cannot end a loop.
                _log?.Invoke(message);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                // The flag is set before stopping, so later Configure calls and repeated Dispose
                // calls do nothing.
                _disposed = true;
            }

            Stop();
        }

        private readonly Action<string> _log;
        private readonly object _lock = new object();

        /// <summary>
        /// Non-null exactly while a run is active; Stop swaps it out under the lock.
        /// </summary>
        private CancellationTokenSource _runCts;
        private Task _runTask = Task.CompletedTask;

        private string _host = string.Empty;
        /// <summary>
        /// Port 5030 until Configure sets another.
        /// </summary>
        private int _port = SavageProtocol.DefaultPort;

        /// <summary>
        /// Defaults to NotConfigured, value 0.
        /// </summary>
        private SavageState _state;
        private string _lastError = string.Empty;
        private int _retrySeconds;

        /// <summary>
        /// Paired with _signal: one release per queued command, drained only by the write loop or
        /// on reconnect.
        /// </summary>
        private readonly ConcurrentQueue<SavageCommand> _queue = new ConcurrentQueue<SavageCommand>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        /// <summary>
        /// Only touched under _lock, since Clear and Push run on different tasks.
        /// </summary>
        private readonly SavageFrameParser _parser = new SavageFrameParser();

        /// <summary>
        /// Sized MaxZones + 1 so indices 1..6 match zone numbers; the same holds for
        /// _ignoreNextStatus.
        /// </summary>
        private readonly ZoneState[] _zones = new ZoneState[SavageProtocol.MaxZones + 1];
        private readonly bool[] _ignoreNextStatus = new bool[SavageProtocol.MaxZones + 1];

        /// <summary>
        /// Null until the first general frame or a queued local power command.
        /// </summary>
        private bool? _powerOn;
        private string _firmware = string.Empty;
        /// <summary>
        /// 0 means unknown; set by zone info, by zone replies, or by SetKnownZoneCount.
        /// </summary>
        private int _zoneCount;
        private int _inputCount;
        /// <summary>
        /// Reset on each connection; it disables zone-count growth from zone replies and stops the
        /// fallback reads.
        /// </summary>
        private bool _zoneInfoReceived;
        /// <summary>
        /// True only while RunConnectionAsync is running a link; Enqueue checks it.
        /// </summary>
        private bool _connected;
        private DateTime _lastReceive = DateTime.UtcNow;
        private bool _disposed;
    }
}

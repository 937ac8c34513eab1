/*
 * Serves one initiator's TCP connection for an iSCSI target: a read loop decodes PDUs, dispatches
 * them by opcode and writes each reply on the same stream. Login negotiation sets the session's
 * lengths and flags, then opens full feature phase. After that, SCSI commands go to
 * ScsiCommandProcessor. A write whose data did not all arrive as immediate data is held in a table
 * keyed by task tag, filled through R2T and Data-Out exchanges, and then executed. Every reply
 * gets StatSN, ExpCmdSN and MaxCmdSN from Sequence, while Observe moves ExpCmdSN; handlers run one
 * at a time from the loop and share these fields without locks.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using BelviFen.Target.Scsi;

namespace BelviFen.Target.Protocol;

/// <summary>
/// The client is disposed when RunAsync ends, so an instance is used for a single RunAsync call.
/// </summary>
internal sealed class IscsiConnection(
    TcpClient client,
    TargetOptions options,
    ScsiCommandProcessor scsi,
    Action<string> log)
{
    /// <summary>
    /// Announced as the target's MaxRecvDataSegmentLength. It is also the cap for negotiated
    /// MaxBurstLength and FirstBurstLength, and the starting burst length.
    /// </summary>
    private const int TargetMaxRecvDataSegmentLength = 256 * 1024;
    /// <summary>
    /// Used twice: MaxCmdSN is ExpCmdSN plus this value, and a write that needs Data-Out is refused
    /// with status 0x28 once this many writes are pending.
    /// </summary>
    private const uint CommandWindow = 32;
    /// <summary>
    /// Writes still waiting for Data-Out, keyed by initiator task tag. An entry leaves when its
    /// data is complete, when a Data-Out for it fails validation, or on a task management reset
    /// answered with response 0.
    /// </summary>
    private readonly Dictionary<uint, PendingWrite> _writes = [];
    /// <summary>
    /// Assigned by RunAsync before any PDU is read; every handler writes through it.
    /// </summary>
    private NetworkStream _stream = null!;
    /// <summary>
    /// StatSN for the next status-bearing PDU; it starts at 0 and only Sequence advances it.
    /// </summary>
    private uint _statSn;
    /// <summary>
    /// Seeded from the first login request's CmdSN while still 0, then moved only by Observe.
    /// </summary>
    private uint _expCmdSn;
    /// <summary>
    /// Target transfer tags start at 1 and each R2T takes a fresh one, so Data-Out answering an
    /// older R2T no longer matches.
    /// </summary>
    private uint _nextTtt = 1;
    /// <summary>
    /// Until a login reaches stage 3, RunAsync accepts only opcode 3.
    /// </summary>
    private bool _fullFeaturePhase;
    /// <summary>
    /// Set from SessionType during login; in a discovery session DispatchAsync rejects SCSI
    /// commands, task management and Data-Out.
    /// </summary>
    private bool _discovery;
    private bool _targetSelected;
    /// <summary>
    /// Makes TargetPortalGroupTag go out at most once per connection.
    /// </summary>
    private bool _sentTpgt;
    /// <summary>
    /// Caps each Data-In segment; it stays 8 KiB until the initiator declares a valid value in
    /// login.
    /// </summary>
    private int _initiatorMaxRecvDataSegmentLength = 8 * 1024;
    private int _maxBurstLength = TargetMaxRecvDataSegmentLength;
    private int _firstBurstLength = 64 * 1024;
    private bool _immediateData = true;
    /// <summary>
    /// Stays true: login answers InitialR2T=Yes whatever the initiator offers.
    /// </summary>
    private bool _initialR2T = true;

    public async Task RunAsync(CancellationToken ct)
    {
        // Captured before the loop so the final log line still names the peer after the client is
        // disposed.
        var endpoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        _stream = client.GetStream();
        log("Połączenie initiatora: " + endpoint);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var pdu = await IscsiPduCodec.ReadAsync(_stream, ct);
                // A null PDU from the codec ends the session without an error log.
                if (pdu is null) break;
                // Before login completes, any other opcode throws InvalidDataException, which the
                // protocol-error catch logs before the connection closes.
                if (!_fullFeaturePhase && pdu.Opcode != 3)
                    throw new InvalidDataException(
                        "Przed Full Feature Phase dozwolony jest tylko Login Request.");
                // Handlers return false after logout or a failed login, which ends the loop.
                if (!await DispatchAsync(pdu, ct)) break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or SocketException)
        {
            // Transport and protocol failures log only the message. A cancelled token that
            // surfaces as OperationCanceledException is swallowed without any log.
            log("Błąd protokołu " + endpoint + ": " + ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its full text, for example the ArgumentException
            // that Dictionary.Add throws for a duplicate pending task tag; the session still
            // closes.
            log($"Nieobsłużony błąd sesji {endpoint}: {ex}");
        }
        finally
        {
            // Runs on every exit path, closing the socket the handlers wrote to.
            client.Dispose();
            log("Rozłączono initiatora: " + endpoint);
        }
    }

    private async ValueTask<bool> DispatchAsync(IscsiPdu p, CancellationToken ct)
    {
        // Opcodes not listed fall through to a reject with reason 0x04. So do SCSI command, task
        // management and Data-Out in discovery sessions, because their guarded cases do not match.
        switch (p.Opcode)
        {
            case 0x00:
                await NopAsync(p, ct);
                return true;
            case 0x01 when !_discovery:
                await ScsiAsync(p, ct);
                return true;
            case 0x02 when !_discovery:
                await TaskManagementAsync(p, ct);
                return true;
            case 0x03:
                return await LoginAsync(p, ct);
            case 0x04:
                await TextAsync(p, ct);
                return true;
            case 0x05 when !_discovery:
                await DataOutAsync(p, ct);
                return true;
            case 0x06:
                await LogoutAsync(p, ct);
                // Logout replies and then returns false, so RunAsync closes the connection.
                return false;
        }
        log($"Nieobsługiwany iSCSI opcode 0x{p.Opcode:x2}");
        await RejectAsync(p, 0x04, ct);
        return true;
    }

    private async ValueTask<bool> LoginAsync(IscsiPdu req, CancellationToken ct)
    {
        // Byte 1 packs the flags: 0x80 transit, 0x40 continue, bits 2–3 current stage and bits 0–1
        // next stage. For example, 0x87 gives transit, stage 1 and next stage 3.
        var stage = (req.Header[1] >> 2) & 3;
        var next = req.Header[1] & 3;
        var transit = (req.Header[1] & 0x80) != 0;
        byte status = 0;
        byte detail = 0;
        List<KeyValuePair<string, string>> answer = [];
        // A request with the continue bit set is refused with status 2. Any nonzero status makes
        // the method send its answer and then return false, closing the connection.
        if ((req.Header[1] & 0x40) != 0) { status = 2; detail = 0x0b; }
        // Keys are handled in the order sent. A repeated key overwrites the state again and adds a
        // second answer.
        foreach (var (key, value) in ParseText(req.Data))
        {
            switch (key)
            {
                case "InitiatorName":
                case "InitiatorAlias":
                    break;
                // AuthMethod succeeds only if None appears in the comma list; for example,
                // "CHAP,None" is answered None, and any list without None fails the login.
                case "AuthMethod" when value.Split(',').Contains("None",
                    StringComparer.OrdinalIgnoreCase):
                    answer.Add(new(key, "None")); break;
                case "AuthMethod": status = 2; detail = 0x01; break;
                case "SessionType":
                    _discovery = string.Equals(value, "Discovery",
                        StringComparison.OrdinalIgnoreCase); break;
                // The name must match the configured TargetName exactly, including case.
                case "TargetName": _targetSelected = value == options.TargetName;
                    if (!_targetSelected) { status = 2; detail = 0x03; }
                    break;
                case "HeaderDigest" or "DataDigest":
                    answer.Add(new(key, "None")); break;
                case "ImmediateData":
                    // Any value other than Yes, compared case-insensitively, turns immediate data
                    // off.
                    _immediateData = value.Equals("Yes",
                        StringComparison.OrdinalIgnoreCase);
                    answer.Add(new(key, _immediateData ? "Yes" : "No"));
                    break;
                case "InitialR2T":
                    _initialR2T = true;
                    answer.Add(new(key, "Yes")); break;
                case "MaxRecvDataSegmentLength":
                    // A non-numeric or out-of-range value keeps the previous length, but the
                    // target's own limit is still answered.
                    if (TryParseNegotiatedLength(value, out var initiatorRecvLength))
                    {
                        _initiatorMaxRecvDataSegmentLength = initiatorRecvLength;
                        log("Initiator MaxRecvDataSegmentLength=" +
                            _initiatorMaxRecvDataSegmentLength);
                    }
                    answer.Add(new(key, TargetMaxRecvDataSegmentLength.ToString()));
                    break;
                case "MaxBurstLength":
                    // Burst lengths take the smaller of the offer and 256 KiB; for example, an
                    // offer of 1048576 becomes 262144.
                    if (TryParseNegotiatedLength(value, out var initiatorMaximum))
                        _maxBurstLength = Math.Min(TargetMaxRecvDataSegmentLength,
                            initiatorMaximum);
                    answer.Add(new(key, _maxBurstLength.ToString()));
                    break;
                case "FirstBurstLength":
                    if (TryParseNegotiatedLength(value, out var initiatorFirst))
                        _firstBurstLength = Math.Min(TargetMaxRecvDataSegmentLength,
                            initiatorFirst);
                    answer.Add(new(key, _firstBurstLength.ToString()));
                    break;
                case "MaxOutstandingR2T":
                    answer.Add(new(key, "1")); break;
                case "DefaultTime2Wait":
                    answer.Add(new(key, "2")); break;
                case "DefaultTime2Retain":
                    answer.Add(new(key, "0")); break;
                case "ErrorRecoveryLevel":
                    answer.Add(new(key, "0")); break;
                case "MaxConnections":
                    answer.Add(new(key, "1")); break;
                case "DataSequenceInOrder" or "DataPDUInOrder":
                    answer.Add(new(key, "Yes")); break;
                case "IFMarker" or "OFMarker":
                    answer.Add(new(key, "No")); break;
                // Unknown keys are answered NotUnderstood rather than failing the login.
                default: answer.Add(new(key, "NotUnderstood")); break;
            }
        }
        // Clamping after the loop makes the result independent of key order. FirstBurstLength
        // 262144 with MaxBurstLength 65536 ends at 65536, and the FirstBurstLength answer already
        // added is rewritten to match.
        _firstBurstLength = Math.Min(_firstBurstLength, _maxBurstLength);
        ReplaceAnswerValue(answer, "FirstBurstLength",
            _firstBurstLength.ToString());
        // A normal session gets TargetPortalGroupTag 1 in its first stage-1 response.
        if (!_discovery && stage == 1 && !_sentTpgt)
        {
            answer.Add(new("TargetPortalGroupTag", "1"));
            _sentTpgt = true;
        }
        // Moving to full feature phase in a normal session without a matching TargetName fails the
        // login.
        if (transit && next == 3 && !_discovery && !_targetSelected)
        {
            status = 2; detail = 0x03;
        }
        var h = IscsiPdu.CreateHeader(0x23, 0);
        // The reply echoes the current stage and sets transit and next stage only on success. A
        // stage 1→3 request gets 0x87 back on success and 0x04 on failure.
        h[1] = (byte)((stage << 2) | (status == 0 && transit ? 0x80 | next : 0));
        // Header bytes 8–13 return unchanged from the request, and bytes 14–15 are set to 1.
        req.Header.AsSpan(8, 6).CopyTo(h.AsSpan(8, 6));
        IscsiPdu.WriteUInt16(h, 14, 1);
        IscsiPdu.WriteUInt32(h, 16, req.InitiatorTaskTag);
        // ExpCmdSN is seeded from the request's CmdSN in bytes 24–27, and only while it is still
        // 0.
        if (_expCmdSn == 0) _expCmdSn = req.ReadUInt32(24);
        Sequence(h, true);
        h[36] = status; h[37] = detail;
        await IscsiPduCodec.WriteAsync(_stream, h, EncodeText(answer), ct);
        // The failure answer has already been written when false is returned.
        if (status != 0)
        {
            log($"Odrzucono login iSCSI: 0x{status:x2}/0x{detail:x2}");
            return false;
        }
        if (transit && next == 3)
        {
            _firstBurstLength = Math.Min(_firstBurstLength, _maxBurstLength);
            // From here RunAsync accepts every opcode.
            _fullFeaturePhase = true;
            log("Login iSCSI zakończony: session=" +
                (_discovery ? "Discovery" : "Normal") + ", LUN=0");
            log($"Negotiated MaxRecvDataSegmentLength=" +
                $"{_initiatorMaxRecvDataSegmentLength} " +
                $"FirstBurstLength={_firstBurstLength} " +
                $"MaxBurstLength={_maxBurstLength} " +
                $"ImmediateData={_immediateData} InitialR2T={_initialR2T}");
        }
        return true;
    }

    private async ValueTask TextAsync(IscsiPdu req, CancellationToken ct)
    {
        // Text requests advance ExpCmdSN unless they are marked immediate.
        Observe(req);
        List<KeyValuePair<string, string>> answer = [];
        foreach (var (key, value) in ParseText(req.Data))
        {
            // SendTargets matches All or the exact target name. Any other key or value is answered
            // NotUnderstood.
            if (key == "SendTargets" && (value == "All" ||
                value == options.TargetName))
            {
                answer.Add(new("TargetName", options.TargetName));
                // The address is ListenAddress and Port followed by ",1", the same portal group
                // tag that login sends.
                answer.Add(new("TargetAddress", options.ListenAddress + ":" +
                    options.Port + ",1"));
                log("Discovery SendTargets: ogłoszono " + options.TargetName);
            }
            else answer.Add(new(key, "NotUnderstood"));
        }
        var h = IscsiPdu.CreateHeader(0x24, 0x80);
        IscsiPdu.WriteUInt32(h, 16, req.InitiatorTaskTag);
        IscsiPdu.WriteUInt32(h, 20, 0xffffffff);
        Sequence(h, true);
        await IscsiPduCodec.WriteAsync(_stream, h, EncodeText(answer), ct);
    }

    private async ValueTask ScsiAsync(IscsiPdu req, CancellationToken ct)
    {
        Observe(req);
        // The LUN comes from header bytes 8–15, the expected transfer length from bytes 20–23 and
        // the 16-byte CDB from bytes 32–47.
        var lun = DecodeLun(req.Header.AsSpan(8, 8));
        var expected = req.ReadUInt32(20);
        var cdb = req.Header.AsMemory(32, 16);
        log($"SCSI LUN={lun}: {scsi.GetCommandName(cdb.Span[0])}");
        // Only LUN 0 is served. Any other value, including the -1 from DecodeLun, gets a check
        // condition.
        if (lun != 0)
        {
            await SendResultAsync(req.InitiatorTaskTag, expected,
                Check(0x05, 0x25), ct);
            return;
        }

        WriteRequest? write;
        try
        {
            // A null result means the CDB is not a write. The ArgumentOutOfRangeException becomes
            // a check condition instead of ending the session.
            write = scsi.TryParseWrite(cdb.Span);
        }
        catch (ArgumentOutOfRangeException)
        {
            await SendResultAsync(req.InitiatorTaskTag, expected,
                Check(0x05, 0x21), ct);
            return;
        }

        if (write is not null)
        {
            log($"WRITE CDB: LBA={write.Offset / 512} " +
                $"Blocks={write.Length / 512} " +
                $"ExpectedTransferLength={expected} " +
                $"ImmediateDataLength={req.Data.Length}");
            // A write must be exactly as long as the expected length and at most 16 MiB, and its
            // immediate data must not be longer than the write.
            if (write.Length != expected ||
                expected > 16 * 1024 * 1024 ||
                req.Data.Length > write.Length)
            {
                await SendResultAsync(req.InitiatorTaskTag, expected,
                    Check(0x05, 0x24), ct);
                return;
            }
            // The window limit applies only to writes that still need Data-Out; a write fully
            // carried as immediate data runs even at the limit.
            if (req.Data.Length < write.Length &&
                _writes.Count >= CommandWindow)
            {
                log($"WRITE ITT=0x{req.InitiatorTaskTag:x8}: TASK SET FULL " +
                    $"(oczekujące zapisy={_writes.Count})");
                await SendResultAsync(req.InitiatorTaskTag, expected,
                    new ScsiResult(0x28, [], null), ct);
                return;
            }
            // Immediate data fills the buffer from offset 0, and Received marks where Data-Out
            // must continue.
            var pending = new PendingWrite(req.InitiatorTaskTag, write);
            req.Data.CopyTo(pending.Buffer, 0);
            pending.Received = req.Data.Length;
            if (pending.Received == pending.Buffer.Length)
                await CompleteWriteAsync(pending, expected, ct);
            else
            {
                // The entry is registered before the R2T goes out, so the Data-Out answering it
                // finds the entry.
                _writes.Add(req.InitiatorTaskTag, pending);
                await SendR2TAsync(pending, ct);
            }
            return;
        }

        // Commands other than writes may not carry data.
        if (req.Data.Length != 0)
        {
            await SendResultAsync(req.InitiatorTaskTag, expected,
                Check(0x05, 0x24), ct);
            return;
        }
        var result = await scsi.ExecuteAsync(cdb, ct);
        await SendResultAsync(req.InitiatorTaskTag, expected, result, ct);
    }

    private async ValueTask DataOutAsync(IscsiPdu p, CancellationToken ct)
    {
        // Data-Out for a tag with no pending write is rejected with reason 9 and changes no state.
        if (!_writes.TryGetValue(p.InitiatorTaskTag, out var write))
        {
            log($"Data-Out dla nieznanego ITT=0x" +
                $"{p.InitiatorTaskTag:x8}");
            await RejectAsync(p, 9, ct);
            return;
        }
        var dataSn = p.ReadUInt32(36);
        var offset = p.ReadUInt32(40);
        var final = (p.Header[1] & 0x80) != 0;
        // The total as if this PDU were accepted; it is used for the log and for the final-bit
        // check.
        var receivedIfAccepted = write.Received + p.Data.Length;
        log($"Data-Out: DataSN={dataSn} BufferOffset={offset} " +
            $"DataSegmentLength={p.Data.Length} Final={final} " +
            $"ReceivedTotal={receivedIfAccepted}");
        // The final bit must be set exactly on the PDU that reaches the end of the current R2T's
        // range.
        var expectedFinal = receivedIfAccepted == write.RequestedUntil;
        // Each Data-Out needs the latest R2T's transfer tag, must start where the last one ended,
        // must carry the next DataSN counted from 0 per R2T, and must stay in range. After an R2T
        // for 262144 bytes at offset 8192, a first 65536-byte PDU needs DataSN 0, offset 8192 and
        // no final bit.
        if (p.ReadUInt32(20) != write.Ttt ||
            offset != write.Received ||
            dataSn != write.NextDataSn ||
            p.Data.Length > write.RequestedUntil - write.Received ||
            final != expectedFinal)
        {
            log($"Nieprawidłowy Data-Out ITT=0x{p.InitiatorTaskTag:x8}");
            // A bad Data-Out drops the whole pending write without a SCSI response, and later
            // Data-Out for that tag is rejected as unknown.
            _writes.Remove(p.InitiatorTaskTag);
            await RejectAsync(p, 9, ct);
            return;
        }

        p.Data.CopyTo(write.Buffer, write.Received);
        write.Received += p.Data.Length;
        write.NextDataSn++;
        // A full buffer removes the entry and runs the write. A finished R2T range with data still
        // missing sends the next R2T.
        if (write.Received == write.Buffer.Length)
        {
            _writes.Remove(write.TaskTag);
            // The buffer length is passed as the expected length; ScsiAsync accepted the write
            // only if those two were equal.
            await CompleteWriteAsync(write, (uint)write.Buffer.Length, ct);
        }
        else if (write.Received == write.RequestedUntil)
        {
            await SendR2TAsync(write, ct);
        }
    }

    private async ValueTask SendR2TAsync(PendingWrite w,
        CancellationToken ct)
    {
        // Each R2T asks for at most MaxBurstLength. A 300000-byte write with 8192 immediate bytes
        // and a 262144 burst gets 262144 bytes at offset 8192, then 29664 bytes at offset 270336.
        var count = Math.Min(_maxBurstLength, w.Buffer.Length - w.Received);
        // Each R2T takes a new transfer tag and restarts DataSN at 0, while R2TSN counts up across
        // the write's R2Ts.
        w.Ttt = _nextTtt++;
        w.RequestedUntil = w.Received + count;
        w.NextDataSn = 0;
        var r2tSn = w.R2TSn++;
        var h = IscsiPdu.CreateHeader(0x31, 0x80);
        IscsiPdu.WriteUInt32(h, 16, w.TaskTag);
        IscsiPdu.WriteUInt32(h, 20, w.Ttt);
        // R2T carries no status, so StatSN is stamped but not advanced.
        Sequence(h, false);
        IscsiPdu.WriteUInt32(h, 36, r2tSn);
        IscsiPdu.WriteUInt32(h, 40, (uint)w.Received);
        IscsiPdu.WriteUInt32(h, 44, (uint)count);
        log($"R2T: DesiredDataTransferLength={count} " +
            $"BufferOffset={w.Received} R2TSN={r2tSn}");
        await IscsiPduCodec.WriteAsync(_stream, h, ReadOnlyMemory<byte>.Empty, ct);
    }

    private async ValueTask CompleteWriteAsync(PendingWrite w,
        uint expected, CancellationToken ct)
    {
        var result = await scsi.ExecuteWriteAsync(w.Request, w.Buffer, ct);
        // Written is 0 unless the status is Good. The residual here only feeds the log and is the
        // absolute difference between expected and written.
        var written = result.Status == ScsiResult.Good
            ? w.Buffer.Length : 0;
        var residual = expected >= written
            ? expected - written : written - expected;
        log("WRITE COMPLETE: Expected=" + expected + " Received=" +
            w.Received + " Written=" + written + " Residual=" + residual);
        await SendResultAsync(
            w.TaskTag, expected, result, ct, (uint)written);
    }

    private async ValueTask SendResultAsync(uint itt, uint expected,
        ScsiResult result, CancellationToken ct,
        uint processedTransferLength = 0)
    {
        // Good results with data go out as Data-In PDUs; the last of them carries the status, so
        // no separate response PDU follows. Data beyond the expected length is dropped and the
        // last Data-In reports it as overflow; a shortfall sets the underflow flag and residual,
        // e.g. 36 bytes against 96 expected gives residual 60. With nothing expected, the data
        // goes nowhere and the response PDU below reports it as overflow.
        if (result.Status == ScsiResult.Good && result.Data.Length != 0 && expected != 0)
        {
            // The number of bytes actually sent; 100 bytes of data against 36 expected sends 36.
            var actual = checked((int)Math.Min((uint)result.Data.Length,
                expected));
            // Segment sizes come from the initiator's receive limit and the burst length.
            var segments = DataInSegmenter.Create(actual,
                _initiatorMaxRecvDataSegmentLength, _maxBurstLength);
            foreach (var segment in segments)
            {
                byte flags = 0;
                if (segment.Final) flags |= 0x80;
                if (segment.StatusPresent) flags |= 0x01;
                var h = IscsiPdu.CreateHeader(0x25, flags);
                h[3] = ScsiResult.Good;
                IscsiPdu.WriteUInt32(h, 16, itt);
                IscsiPdu.WriteUInt32(h, 20, 0xffffffff);
                // Only the segment that carries status advances StatSN.
                Sequence(h, segment.StatusPresent);
                IscsiPdu.WriteUInt32(h, 36, segment.DataSn);
                IscsiPdu.WriteUInt32(h, 40, segment.BufferOffset);
                if (segment.StatusPresent)
                    IscsiResponseAccounting.ApplyTransferResidual(
                        h, expected, (uint)result.Data.Length);
                LogScsiResponse(h, segment.Length, segment.StatusPresent);
                // Each segment is a slice of the result data at the segment's buffer offset.
                await IscsiPduCodec.WriteAsync(_stream, h,
                    result.Data.AsMemory((int)segment.BufferOffset,
                    segment.Length), ct);
            }
            return;
        }

        // Sense goes out as the data segment with a length prefix; without sense the segment is
        // empty.
        var sense = result.Sense is { } raw ? PrefixSense(raw) : [];
        var b = IscsiPdu.CreateHeader(0x21, 0x80);
        b[3] = result.Status;
        IscsiPdu.WriteUInt32(b, 16, itt);
        // The residual is set only for Good status. For a completed write, processedTransferLength
        // holds the bytes written, so 4096 written against 4096 expected leaves no residual.
        if (result.Status == ScsiResult.Good)
        {
            IscsiResponseAccounting.ApplyTransferResidual(
                b, expected, processedTransferLength + (uint)result.Data.Length);
        }
        Sequence(b, true);
        LogScsiResponse(b, sense.Length, true);
        await IscsiPduCodec.WriteAsync(_stream, b, sense, ct);
    }

    private async ValueTask TaskManagementAsync(IscsiPdu req,
        CancellationToken ct)
    {
        Observe(req);
        // The function code is the low 7 bits of byte 1.
        var function = (byte)(req.Header[1] & 0x7f);
        log($"iSCSI Task Management function=0x{function:x2}");
        var b = IscsiPdu.CreateHeader(0x22, 0x80);
        // Functions 5, 6 and 7 get response 0. Every other function gets 5 and leaves pending
        // writes in place.
        b[2] = function is 5 or 6 or 7
            ? (byte)0 : (byte)5;
        // A reset answered "complete" also ends the writes still waiting for Data-Out, so their
        // slots and task tags are free again.
        if (b[2] == 0) _writes.Clear();
        IscsiPdu.WriteUInt32(b, 16, req.InitiatorTaskTag);
        Sequence(b, true);
        await IscsiPduCodec.WriteAsync(_stream, b, ReadOnlyMemory<byte>.Empty, ct);
    }

    private async ValueTask NopAsync(IscsiPdu req, CancellationToken ct)
    {
        // A NOP-Out that is not immediate advances ExpCmdSN.
        if (!req.Immediate) Observe(req);
        // A task tag of all ones gets no reply.
        if (req.InitiatorTaskTag == 0xffffffff) return;
        var h = IscsiPdu.CreateHeader(0x20, 0x80);
        IscsiPdu.WriteUInt32(h, 16, req.InitiatorTaskTag);
        IscsiPdu.WriteUInt32(h, 20, 0xffffffff);
        Sequence(h, true);
        // The request's data is echoed back unchanged.
        await IscsiPduCodec.WriteAsync(_stream, h, req.Data, ct);
    }

    private async ValueTask LogoutAsync(IscsiPdu req, CancellationToken ct)
    {
        Observe(req);
        var h = IscsiPdu.CreateHeader(0x26, 0x80);
        IscsiPdu.WriteUInt32(h, 16, req.InitiatorTaskTag);
        Sequence(h, true);
        await IscsiPduCodec.WriteAsync(_stream, h, ReadOnlyMemory<byte>.Empty, ct);
    }

    private async ValueTask RejectAsync(IscsiPdu req, byte reason,
        CancellationToken ct)
    {
        var h = IscsiPdu.CreateHeader(0x3f, 0x80);
        h[2] = reason;
        // The reject carries status, so StatSN advances. The rejected PDU is never passed to
        // Observe, so ExpCmdSN stays where it was.
        Sequence(h, true);
        // The data segment is the rejected PDU's header.
        await IscsiPduCodec.WriteAsync(_stream, h, req.Header, ct);
    }

    private void Observe(IscsiPdu p)
    {
        // Immediate PDUs do not consume a CmdSN.
        if (p.Immediate) return;
        var sn = p.ReadUInt32(24);
        // A matching CmdSN advances by one. A higher one is logged as a gap and skips ahead, so
        // expecting 5 and receiving 8 sets 9. A lower one changes nothing.
        if (sn == _expCmdSn) _expCmdSn++;
        else if (sn > _expCmdSn)
        {
            log($"Luka CmdSN: oczekiwano {_expCmdSn}, odebrano {sn}");
            _expCmdSn = sn + 1;
        }
    }

    private void Sequence(byte[] h, bool carriesStatus)
    {
        // Bytes 24–35 get StatSN, ExpCmdSN and ExpCmdSN + 32, so ExpCmdSN 5 gives MaxCmdSN 37.
        // StatSN is stamped before it advances, so each status-bearing PDU carries its own number.
        IscsiPdu.WriteUInt32(h, 24, _statSn);
        IscsiPdu.WriteUInt32(h, 28, _expCmdSn);
        IscsiPdu.WriteUInt32(h, 32, _expCmdSn + CommandWindow);
        if (carriesStatus) _statSn++;
    }

    private void LogScsiResponse(byte[] h, int dataSegmentLength,
        bool statusPresent)
    {
        var flags = h[1];
        // Data-In gets an extra line with DataSN and buffer offset; the general line below is
        // written for every response.
        if ((h[0] & 0x3f) == 0x25)
        {
            log(
                $"Data-In: DataSN={BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(36, 4))} " +
                $"BufferOffset={BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(40, 4))} " +
                $"DataSegmentLength={dataSegmentLength} " +
                $"Final={(flags & 0x80) != 0} " +
                $"StatusPresent={statusPresent} " +
                $"StatSN={BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(24, 4))}");
        }

        // The residual count comes from bytes 44–47, and underflow and overflow from flag bits
        // 0x02 and 0x04 of byte 1.
        log(
            $"iSCSI response opcode=0x{h[0] & 0x3f:x2} " +
            $"Final={(flags & 0x80) != 0} StatusPresent={statusPresent} " +
            $"ScsiStatus=0x{h[3]:x2} DataSegmentLength={dataSegmentLength} " +
            $"StatSN={BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(24, 4))} " +
            $"ExpCmdSN={BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(28, 4))} " +
            $"MaxCmdSN={BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(32, 4))} " +
            $"ResidualCount={BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(44, 4))} " +
            $"Underflow={(flags & 0x02) != 0} " +
            $"Overflow={(flags & 0x04) != 0}");
    }

    private static int DecodeLun(ReadOnlySpan<byte> lun)
    {
        // If either top bit of the first byte is set, the result is -1. Otherwise the LUN is 14
        // bits, so bytes 00 03 give 3 and 01 00 give 256.
        if ((lun[0] & 0xc0) != 0) return -1;
        return ((lun[0] & 0x3f) << 8) | lun[1];
    }

    private static bool TryParseNegotiatedLength(
        string value,
        out int length)
    {
        if (!int.TryParse(value, out length)) return false;
        // Accepts 512 through 16777215 (2^24 − 1). A value that parses but is out of range returns
        // false, although length has been set.
        return length is >= 512 and <= 16777215;
    }

    private static void ReplaceAnswerValue(
        List<KeyValuePair<string, string>> answer,
        string key,
        string value)
    {
        // Only the first matching pair is replaced; if the key was never answered, nothing is
        // added.
        var index = answer.FindIndex(pair => pair.Key == key);
        if (index >= 0)
            answer[index] = new(key, value);
    }

    private static List<KeyValuePair<string, string>> ParseText(
        ReadOnlySpan<byte> data)
    {
        List<KeyValuePair<string, string>> list = [];
        // Entries are NUL-separated key=value pairs. Empty entries, entries without '=' and
        // entries starting with '=' are dropped, and the value keeps any later '=', so "A=b=c"
        // gives key A and value "b=c".
        foreach (var raw in Encoding.UTF8.GetString(data)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = raw.IndexOf('=');
            if (i > 0) list.Add(new(raw[..i], raw[(i + 1)..]));
        }
        return list;
    }

    private static byte[] EncodeText(
        IEnumerable<KeyValuePair<string, string>> items)
    {
        // Every pair, the last included, ends with a NUL; an empty list encodes to zero bytes.
        return Encoding.UTF8.GetBytes(
            string.Concat(items.Select(x => x.Key + "=" + x.Value + "\0")));
    }

    private static byte[] PrefixSense(byte[] sense)
    {
        var b = new byte[sense.Length + 2];
        // A 2-byte big-endian length precedes the sense bytes, so 18 bytes of sense become 20
        // bytes starting 00 12.
        BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)sense.Length);
        sense.CopyTo(b, 2);
        return b;
    }

    internal static ScsiResult Check(byte key, byte asc)
    {
        // Builds 18 bytes of fixed-format sense: response code 0x70, the sense key at byte 2,
        // additional length 10 at byte 7 (8 + 10 = 18) and asc at byte 12. The result carries no
        // data.
        var s = new byte[18];
        s[0] = 0x70;
        s[2] = key;
        s[7] = 10;
        s[12] = asc;
        return new ScsiResult(ScsiResult.CheckCondition, [], s);
    }

    /// <summary>
    /// Holds one write waiting for Data-Out. Received counts the contiguous bytes filled from
    /// offset 0, and RequestedUntil is where the latest R2T's range ends. Ttt is that R2T's
    /// transfer tag, NextDataSn is the DataSN expected next within it, and R2TSn is the number the
    /// next R2T will carry.
    /// </summary>
    private sealed class PendingWrite(uint taskTag, WriteRequest request)
    {
        public uint TaskTag { get; } = taskTag;
        public WriteRequest Request { get; } = request;
        public byte[] Buffer { get; } = new byte[request.Length];
        public int Received { get; set; }
        public int RequestedUntil { get; set; }
        public uint Ttt { get; set; }
        public uint R2TSn { get; set; }
        public uint NextDataSn { get; set; }
    }
}

/*
 * Runs a file-based handshake between the launcher and each Blender process. PrepareLaunch creates
 * a random session id and token, puts a state-file path, the token and a viewport-preview path
 * into the process environment, and appends a --python script argument. ReadAsync later loads the
 * JSON state file named by that session id. It accepts the file only when the token and process id
 * match the launch record and the sequence is newer than the record's, then returns a snapshot.
 * DeleteState removes the state file, the preview and their partial temporary files once a session
 * is over.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BlendDock.Core.Models;

namespace BlendDock.Infrastructure.Processes;

/// <summary>
/// SessionId is a 32-digit Guid without hyphens; Token is 64 hex characters from 32 random bytes.
/// </summary>
public sealed record BlenderBridgeLaunch(string SessionId, string Token);

public sealed record BlenderBridgeSnapshot(
    long Sequence,
    string FilePath,
    string Event,
    string ViewportPreviewPath);

public sealed record BlenderFileSessionChange(
    LaunchRecord Launch,
    string PreviousFilePath,
    string CurrentFilePath,
    bool IsSave,
    string ViewportPreviewPath);

public sealed record BlenderSessionRefresh(
    IReadOnlyList<LaunchRecord> ActiveLaunches,
    IReadOnlyList<BlenderFileSessionChange> Changes);

public sealed class BlenderSessionBridge
{
    /// <summary>
    /// 64 * 1024 = 65536 bytes; larger state files are ignored rather than parsed.
    /// </summary>
    private const long MaximumStateBytes = 64 * 1024;
    private const string SessionPathVariable = "BLENDDOCK_SESSION_PATH";
    private const string SessionTokenVariable = "BLENDDOCK_SESSION_TOKEN";
    private const string ViewportPreviewPathVariable = "BLENDDOCK_VIEWPORT_PREVIEW_PATH";

    private string sessionRoot;
    private string scriptPath;

    public BlenderSessionBridge(string sessionRoot, string scriptPath)
    {
        this.sessionRoot = sessionRoot;
        this.scriptPath = scriptPath;
    }

    public BlenderBridgeLaunch? PrepareLaunch(ProcessStartInfo startInfo)
    {
        // Without the script there is no handshake, and the launch proceeds with empty bridge
        // values.
        if (!File.Exists(scriptPath))
        {
            return null;
        }

        try
        {
            // Does nothing when the folder already exists; failures here are caught below so the
            // launch still goes ahead.
            Directory.CreateDirectory(sessionRoot);
            var launch = new BlenderBridgeLaunch(
                Guid.NewGuid().ToString("N"),
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            startInfo.Environment[SessionPathVariable] = GetStateFilePath(launch.SessionId);
            startInfo.Environment[SessionTokenVariable] = launch.Token;
            startInfo.Environment[ViewportPreviewPathVariable] = GetViewportPreviewPath(launch.SessionId);
            // Appended after any arguments already present, such as the project file.
            startInfo.ArgumentList.Add("--python");
            startInfo.ArgumentList.Add(scriptPath);
            return launch;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed handshake must not prevent an already successful Blender process tracking.
            return null;
        }
    }

    public async Task<BlenderBridgeSnapshot?> ReadAsync(
        LaunchRecord launch, CancellationToken cancellationToken = default)
    {
        string stateFilePath = GetStateFilePath(launch.BridgeSessionId);
        string viewportPreviewPath = GetViewportPreviewPath(launch.BridgeSessionId);
        // Blank launches without a bridge store empty strings, which fail the session-id and token
        // checks here.
        if (!IsSessionId(launch.BridgeSessionId) || string.IsNullOrEmpty(launch.BridgeToken)
            || !File.Exists(stateFilePath))
        {
            return null;
        }

        FileStream stream;
        try
        {
            FileInfo file = new(stateFilePath);
            // An empty file is rejected along with an oversized one, so nothing is parsed until
            // the size is within range.
            if (file.Length <= 0 || file.Length > MaximumStateBytes)
            {
                return null;
            }

            // Sharing ReadWrite and Delete lets the writer replace or remove the file while this
            // handle is open.
            stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception exception) when (exception is DirectoryNotFoundException
            or FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            return null; // Blender is allowed to rewrite its state between atomic replacements.
        }

        BridgeState? state;
        await using (stream.ConfigureAwait(false))
        {
            state = await JsonSerializer.DeserializeAsync<BridgeState>(
                    stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }

        // Also rejects a null result, and rejects stale or repeated data: with a stored
        // BridgeSequence of 4, a file with sequence 4 returns null while sequence 5 yields a
        // snapshot.
        if (state is not { Schema: > 0, Sequence: > 0 }
            || !string.Equals(state.Token, launch.BridgeToken, StringComparison.Ordinal)
            || state.ProcessId != launch.ProcessId
            || state.Sequence <= launch.BridgeSequence)
        {
            return null;
        }

        // Missing path or event values become empty strings, so callers never see null here.
        return new BlenderBridgeSnapshot(
            state.Sequence, state.FilePath ?? string.Empty, state.Event ?? string.Empty,
            viewportPreviewPath);
    }

    public void DeleteState(LaunchRecord launch)
    {
        // Only well-formed ids are used to build file names and wildcard patterns under
        // sessionRoot.
        if (!IsSessionId(launch.BridgeSessionId))
        {
            return;
        }

        string stateFilePath = GetStateFilePath(launch.BridgeSessionId);
        string viewportPreviewPath = GetViewportPreviewPath(launch.BridgeSessionId);
        TryDelete(stateFilePath);
        TryDelete(viewportPreviewPath);
        try
        {
            // Matches names such as "<id>.json.partial-*" in sessionRoot.
            foreach (string partial in Directory.EnumerateFiles(
                         sessionRoot, Path.GetFileName(stateFilePath) + ".partial-*"))
            {
                TryDelete(partial);
            }

            foreach (string partial in Directory.EnumerateFiles(
                         sessionRoot, Path.GetFileName(viewportPreviewPath) + ".partial-*"))
            {
                TryDelete(partial);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Process cleanup is best-effort; stale files have unguessable ids and no local authority.
        }
    }

    /// <summary>
    /// Each session's state lives at "&lt;sessionRoot&gt;/&lt;id&gt;.json".
    /// </summary>
    private string GetStateFilePath(string sessionId) => Path.Combine(sessionRoot, $"{sessionId}.json");

    private string GetViewportPreviewPath(string sessionId) => Path.Combine(sessionRoot, $"{sessionId}.viewport.png");

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A closing native Blender process may still hold a tiny temporary file briefly.
        }
    }

    /// <summary>
    /// Requires exactly 32 characters that parse as a hyphen-free Guid.
    /// </summary>
    private static bool IsSessionId(string? value)
        => value is { Length: 32 } && Guid.TryParseExact(value, "N", out _);

    /// <summary>
    /// Property names map to the snake_case keys of the state JSON.
    /// </summary>
    private sealed class BridgeState
    {
        [JsonPropertyName("schema")]
        public int Schema { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("process_id")]
        public int ProcessId { get; set; }

        [JsonPropertyName("sequence")]
        public long Sequence { get; set; }

        [JsonPropertyName("file_path")]
        public string? FilePath { get; set; }

        [JsonPropertyName("event")]
        public string? Event { get; set; }
    }
}

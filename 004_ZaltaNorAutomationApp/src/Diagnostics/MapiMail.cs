using System.Runtime.InteropServices;

namespace ZaltaNor.Automation.App.Diagnostics;

/// <summary>The MAPI-level result of a send the user was shown.</summary>
public enum MapiMailResult
{
    /// <summary>Handed over.</summary>
    Done,

    /// <summary>The user closed the composer.</summary>
    Cancelled,

    /// <summary>No usable MAPI client; the caller falls back to mailto:.</summary>
    Unsupported,
}

/// <summary>
/// Sends a file to a known address through the MAPI client the user already has
/// configured, with the file attached — something the mailto: path
/// (see <see cref="ErrorReport.MailtoUri"/>) cannot do.
/// </summary>
/// <remarks>
/// <para>
/// The call is pinned to an STA thread of its own, because MAPI pumps messages
/// while it shows its UI.
/// </para>
/// <para>
/// Anything short of a clean hand-off — a missing client, an unexpected
/// return — comes back as <see cref="MapiMailResult.Unsupported"/>, so
/// the mailto: fallback stays available.
/// </para>
/// </remarks>
public static class MapiMail
{
    private const int SuccessSuccess = 0;
    private const int MapiUserAbort = 1;

    private const uint MapiLogonUi = 0x00000001;
    private const uint MapiDialog = 0x00000008;
    private const uint MapiTo = 1;

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "MAPISendMailW")]
    private static extern int MAPISendMailW(
        nint session,
        nint uiParam,
        ref MapiMessageW message,
        uint flags,
        uint reserved);

    /// <summary>
    /// Opens the default mail client with <paramref name="to"/>,
    /// <paramref name="subject"/>, <paramref name="body"/> and
    /// <paramref name="attachmentPath"/> filled in, for the user to check and
    /// press send. Returns <see cref="MapiMailResult.Unsupported"/>
    /// when no client can do it, so the caller keeps a path that always hands
    /// the content over.
    /// </summary>
    public static Task<MapiMailResult> SendAsync(
        nint owner,
        string to,
        string subject,
        string body,
        string attachmentPath)
    {
        // Continuations run asynchronously so an awaiting caller does not resume on the MAPI
        // thread while it is still unwinding.
        var done = new TaskCompletionSource<MapiMailResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // Send catches nothing itself; any exception it throws becomes Unsupported, so the
                // task always completes.
                done.SetResult(Send(owner, to, subject, body, attachmentPath));
            }
            catch (Exception)
            {
                done.SetResult(MapiMailResult.Unsupported);
            }
        })
        {
            // A background thread cannot keep the process alive if the user leaves the composer
            // open when the app exits.
            IsBackground = true,
            Name = "MAPI mail",
        };

        // Must be set before Start; the apartment state cannot change once the thread is running.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return done.Task;
    }

    private static MapiMailResult Send(nint owner, string to, string subject, string body, string attachmentPath)
    {
        var recipient = new MapiRecipDescW
        {
            ulRecipClass = MapiTo,
            lpszName = to,
            lpszAddress = "SMTP:" + to,
        };

        var file = new MapiFileDescW
        {
            nPosition = unchecked((uint)-1),
            lpszPathName = attachmentPath,
            lpszFileName = Path.GetFileName(attachmentPath),
        };

        // Each array holds exactly one entry, matching nRecipCount and nFileCount of 1 below.
        nint recipients = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDescW>());
        nint files = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
        try
        {
            // false: the freshly allocated blocks hold no earlier structure whose strings would
            // need freeing.
            Marshal.StructureToPtr(recipient, recipients, false);
            Marshal.StructureToPtr(file, files, false);

            var message = new MapiMessageW
            {
                lpszSubject = subject,
                lpszNoteText = body,
                nRecipCount = 1,
                lpRecips = recipients,
                nFileCount = 1,
                lpFiles = files,
            };

            // MapiDialog shows the composer for the user to check and send; MapiLogonUi lets the
            // client prompt for a profile logon instead of failing.
            int status = MAPISendMailW(nint.Zero, owner, ref message, MapiDialog | MapiLogonUi, 0);
            // Every other status, including "no client" and "failure", maps to Unsupported so the
            // mailto path stays the fallback.
            return status switch
            {
                SuccessSuccess => MapiMailResult.Done,
                MapiUserAbort => MapiMailResult.Cancelled,
                _ => MapiMailResult.Unsupported,
            };
        }
        finally
        {
            // DestroyStructure frees the unmanaged strings that StructureToPtr allocated;
            // FreeHGlobal alone would leak them. It must run before the blocks are freed.
            Marshal.DestroyStructure<MapiRecipDescW>(recipients);
            Marshal.DestroyStructure<MapiFileDescW>(files);
            Marshal.FreeHGlobal(recipients);
            Marshal.FreeHGlobal(files);
        }
    }

    /// <summary>
    /// Field order and types must match the native MAPI layouts exactly; reordering or resizing a
    /// field corrupts what the client reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDescW
    {
        public uint ulReserved;
        public uint flFlags;
        public uint nPosition;
        public string lpszPathName;
        public string lpszFileName;
        public nint lpFileType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessageW
    {
        public uint ulReserved;
        public string lpszSubject;
        public string lpszNoteText;
        public string lpszMessageType;
        public string lpszDateReceived;
        public string lpszConversationID;
        public uint flFlags;
        public nint lpOriginator;
        public uint nRecipCount;
        public nint lpRecips;
        public uint nFileCount;
        public nint lpFiles;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiRecipDescW
    {
        public uint ulReserved;
        public uint ulRecipClass;
        public string lpszName;
        public string lpszAddress;
        public uint ulEIDSize;
        public nint lpEntryID;
    }
}

/*
 * Builds a PasteStore and a SyncService over one shared database and cleans the history before the
 * service starts. The handlers for the service's four events are attached before Start, so
 * anything Start raises already reaches the console. Each input line then becomes one call on the
 * service or the store, and the loop awaits that call before it reads the next line. A copy builds
 * a text item, checks it against the capture policy, saves it and pushes the saved clip.
 */
using AnyPaste.Core;
using AnyPaste.Core.Database;
using AnyPaste.Core.Sync;

// The start: opens the history, runs its cleanup once, sets sync going and takes typed commands
// for the sync jobs, one a line, until quit or the end of input. The clipboard itself is not read;
// the copy command stands in for it.

const string Commands = "commands: nearby | pair N | pair HOST PORT | confirm | cancel | paired | unpair ID | token | copy TEXT | list | quit";

// When an argument is given it is the sync port; ushort.Parse throws on anything outside 0–65535,
// which ends the program.
var port = args.Length > 0 ? ushort.Parse(args[0]) : SyncProtocol.DefaultPort;
using var database = AppDatabase.Shared();
var store = new PasteStore(database);
store.RunCleanup(CleanupSettings.Load());
using var sync = new SyncService(database, store, port);

sync.PendingPairingChanged += pairing =>
{
    if (pairing is not null)
        Console.WriteLine($"pairing with {pairing.PeerName}: code {pairing.SasString}, " +
            (pairing.IsInitiator ? "type confirm if the other device shows it too" : "confirm it on the other device"));
};
sync.TokenToShowChanged += token => { if (token is not null) Console.WriteLine($"token: {token}"); };
sync.ErrorRaised += message => Console.WriteLine($"error: {message}");
sync.PasteReceived += data => Console.WriteLine($"received {data.Type.DisplayName()}: {data.SearchContent}");

sync.Start();
Console.WriteLine($"AnyPaste {sync.AppInstanceId} at {sync.MyAddressDescription}");
Console.WriteLine(Commands);

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // The argument is the rest of the trimmed line after the first word, with its inner spacing
    // kept: "copy  a  b" trims to the same text, [4..] gives "  a  b", and the final Trim gives "a
    // b". The split words would have lost the doubled spaces.
    var argument = words.Length > 1 ? line.Trim()[words[0].Length..].Trim() : "";
    // Matching on the first word together with the word count lets "pair" take two shapes. A line
    // that fits no case prints the command list, and so does an empty line, whose first word is
    // null.
    switch (words.FirstOrDefault(), words.Length)
    {
        case ("quit", _):
            return;
        case ("nearby", _):
            var nearby = sync.Nearby;
            for (var i = 0; i < nearby.Count; i++)
                Console.WriteLine($"{i + 1}. {nearby[i].EndpointInfo.DeviceName} {nearby[i].AppInfo.AppInstanceId} " +
                    $"{nearby[i].EndpointInfo.HostInfoList.FirstOrDefault()?.HostAddress}:{nearby[i].EndpointInfo.Port}");
            break;
        // The number is 1-based, as the nearby command prints it, and is checked against the
        // current list. An out-of-range or non-numeric value falls through to default.
        case ("pair", 2) when int.TryParse(words[1], out var n) && n >= 1 && n <= sync.Nearby.Count:
            await sync.Pair(sync.Nearby[n - 1]);
            break;
        case ("pair", 3) when int.TryParse(words[2], out var peerPort):
            await sync.PairManually(words[1], peerPort);
            break;
        case ("confirm", _):
            await sync.ConfirmPairing();
            break;
        case ("cancel", _):
            await sync.CancelPairing();
            break;
        case ("paired", _):
            foreach (var device in sync.Paired)
                Console.WriteLine($"{device.AppInstanceId} {device.DeviceName} {sync.StateOf(device.AppInstanceId)}");
            break;
        case ("unpair", 2):
            sync.Unpair(words[1]);
            break;
        case ("token", _):
            Console.WriteLine(sync.QrPairingPayload());
            break;
        // copy needs at least one word after it; a bare "copy" falls through to default.
        case ("copy", > 1):
            var item = PasteItem.MakeText(argument);
            if (!CapturePolicy.Load().Allows(item))
            {
                Console.WriteLine("not captured: the capture policy refuses it");
                break;
            }
            // From gives null for an empty item list. With one item here, the result is taken as
            // non-null.
            var data = PasteData.From([item], sync.AppInstanceId)!;
            // Save returns the existing clip's id when the content is deduplicated. The id is set
            // on the data before the push because the wire encoding carries it as the remote id.
            data.Id = store.Save(data).Id;
            await sync.Push(data);
            Console.WriteLine($"copied as clip {data.Id}");
            break;
        case ("list", _):
            foreach (var clip in store.FetchList(new PasteFilter(), 20))
                Console.WriteLine($"{clip.Id} {clip.Type.DisplayName()} {(clip.Remote ? "remote" : "local")} {clip.SearchContent}");
            break;
        default:
            Console.WriteLine(Commands);
            break;
    }
}

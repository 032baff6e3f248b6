/*
 * Checks what travels between host and client: slot placement and tag state, merchant names, and
 * the hidden tags of empty game slots. Some tests run two or three host-program processes on one
 * free loopback port, one hosting and the others joining. Others let the test itself act as host
 * or client through Peer, writing and reading the link's tab-separated lines. The client says
 * "hello", the host answers "welcome" and sends "scene", and the client replies "loaded". Spawns
 * arrive as "spawn", and mod data travels as "msg" with an action name and a payload.
 */
using System.Net;
using System.Net.Sockets;
using LorbeRio.Shops.Model;
using Xunit;

namespace POGShops.Tests;

/// <summary>Two games on one machine: the host program twice, host and client over the loopback; or
/// the host program against the test playing the other side of the link.</summary>
public class MultiplayerTests
{
    /// <summary>
    /// The scene holding the trader and the shop stands.
    /// </summary>
    private const string RoadShop = "PitOfGoblin_InBetween";

    // A slot with an apple after the trader's row, and one that always stays empty.
    private const string ModSlots = """
        { "format": 1, "mod": "golf", "slots": [
          { "id": "cart", "scene": "PitOfGoblin_InBetween", "seller": "vanilla:InBetween_Trader", "after": "left",
            "priceTag": { "pos": [0, 0.4, 0.1] }, "pool": [ { "item": "vanilla:Apple" } ] },
          { "id": "bare", "scene": "PitOfGoblin_InBetween", "seller": "vanilla:InBetween_Trader", "after": "right",
            "pool": [ { "item": "nothing" } ] } ] }
        """;

    /// <summary>
    /// The output lines containing the text, with '\r' trimmed, so tests can count them.
    /// </summary>
    private static string[] Lines(string output, string containing)
        => output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains(containing)).ToArray();

    [Fact]
    public void ClientShowsTheHostsModSlotsAsTheHostPlacedThem()
    {
        using var hostGame = new HostGame();
        using var clientGame = new HostGame();
        hostGame.With("Mods/golf/pogshop.json", ModSlots);
        int port = HostGame.FreePort();
        // The host stays long enough for the client, started right after it, to join and list the
        // slots.
        var host = hostGame.Start("host " + port, "wait 1", "scene " + RoadShop, "wait 6", "quit");
        var client = clientGame.Start("join " + port, "wait 5", "slots", "quit");
        string c = HostGame.Output(client), h = HostGame.Output(host);

        Assert.Contains("placed golf:cart", h);
        // The client does not place the slot itself but shows it as the host describes it. The
        // cart has a posed price tag; bare's tag is hidden because its pool holds only "nothing".
        Assert.Contains("golf:cart: shown as the host placed it (price tag posed).", c);
        Assert.Contains("golf:bare: shown as the host placed it (price tag hidden).", c);
        Assert.Contains("slot golf:cart | Apple | tag shown", c);
        Assert.Contains("slot golf:bare | empty | tag hidden", c);
    }

    [Fact]
    public void ClientNamesTheHostsMerchantAsOnTheHost()
    {
        using var hostGame = new HostGame();
        using var clientGame = new HostGame();
        // Only caller's merchants can come, at full chance.
        hostGame.WithCallerMod().With("UserData/MelonPreferences.cfg",
            "[LorbeRio_Shops]\nMerchantCeiling = 1.0\n[LorbeRio_Shops_Merchants]\ncaller = 1.0\nghosts = 0.0\n");
        int port = HostGame.FreePort();
        var host = hostGame.Start("host " + port, "wait 1", "scene GameScene", "wait 6", "npcs", "quit");
        var client = clientGame.Start("join " + port, "wait 5", "npcs", "quit");
        string c = HostGame.Output(client), h = HostGame.Output(host);

        Assert.Contains("npc Pip the Pedlar |", h);
        // The client takes the merchant's name from the host.
        Assert.Contains("caller:pedlar: named 'Pip the Pedlar' as on the host.", c);
        // The named npc and the game's own merchant each appear once on the client.
        Assert.Single(Lines(c, "npc Pip the Pedlar |"));
        Assert.Single(Lines(c, "npc Wandering Merchant |"));
    }

    [Fact]
    public void EmptyGameSlotsTagIsHiddenForAClientAndForOneJoiningAfterAnotherLeft()
    {
        using var hostGame = new HostGame();
        using var firstGame = new HostGame();
        using var lateGame = new HostGame();
        const string standB = "vanilla:PitOfGoblin_InBetween/Shops/Stand_B";
        // Removing both items of Stand_B leaves that game slot empty.
        hostGame.With("Mods/golf/pogshop.json", $$"""
            { "format": 1, "mod": "golf", "patch": [
              { "slot": "{{standB}}", "item": "vanilla:Apple", "remove": true },
              { "slot": "{{standB}}", "item": "vanilla:Potion", "remove": true } ] }
            """);
        int port = HostGame.FreePort();
        // The host stays twelve seconds so the late client can join after the first one has quit.
        var host = hostGame.Start("host " + port, "wait 1", "scene " + RoadShop, "wait 12", "slots", "quit");
        string first = HostGame.Output(firstGame.Start("join " + port, "wait 4", "slots", "quit"));
        // Joins after the hide was sent and the first client has left: only the host's re-send hides it.
        string late = HostGame.Output(lateGame.Start("join " + port, "wait 3", "slots", "quit"));
        string h = HostGame.Output(host);

        foreach (var game in new[] { h, first, late })
            Assert.Contains($"slot {standB} | empty | tag hidden", game);
        // Sending the hide to a client that has left must not log a warning on the host.
        Assert.DoesNotContain("[Warning]", h);
    }

    [Fact]
    public async Task ClientWarnsOnceAboutUnreadableAnswersAndSaysWhenAnAnswerFindsNothing()
    {
        using var clientGame = new HostGame();
        int port = HostGame.FreePort();
        // The test listens in place of the host program and accepts one client.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var client = clientGame.Start("join " + port, "wait 2", "quit");
        string c;
        // Accepting gives up after 30 s.
        using (var host = new Peer(await listener.AcceptTcpClientAsync(new CancellationTokenSource(30_000).Token)))
        {
            listener.Stop();
            // Handshake: the client greets, the test welcomes it with "1" and sends the scene,
            // then waits for the client to load it.
            Assert.Equal("hello", host.Read());
            host.Send("welcome", "1");
            host.Send("scene", RoadShop);
            Assert.Equal("loaded\t" + RoadShop, host.Read());
            // Each action gets the same unreadable payload twice; the client must warn only once
            // per kind.
            foreach (var action in new[] { "shops.slot", "shops.seller", "shops.slot", "shops.seller" })
                host.Send("msg", "LorbeRio." + action, "2|x");
            // Well-formed answers about network id 99999, which the client has not spawned.
            host.Send("msg", "LorbeRio.shops.slot", new SlotInfo(99999, "golf:cart", null, null, true).Encode());
            host.Send("msg", "LorbeRio.shops.seller", new SellerInfo(99999, "caller:pedlar", "Pip").Encode());
            c = HostGame.Output(client);
        }

        Assert.Single(Lines(c, "described a slot in a form this version cannot read: '2|x'"));
        Assert.Single(Lines(c, "described a merchant in a form this version cannot read: '2|x'"));
        Assert.Contains("golf:cart: the slot left before the host's answer came.", c);
        Assert.Contains("caller:pedlar: the merchant left before the host's answer came.", c);
    }

    [Fact]
    public void HostAnswersNothingAboutAnIdThatIsNotSpawned()
    {
        using var hostGame = new HostGame();
        hostGame.With("Mods/golf/pogshop.json", ModSlots);
        int port = HostGame.FreePort();
        var host = hostGame.Start("host " + port, "wait 1", "scene " + RoadShop, "wait 4", "quit");
        var answers = new List<string>();
        // The test plays the client; Connect retries until the host listens.
        using (var client = Peer.Connect(port))
        {
            client.Send("hello");
            // Each spawned id is asked about right after an id that is not spawned.
            for (string line; (line = client.Read()) != null;)
            {
                // The loop ends when Read returns null, once the host quits and closes the
                // connection.
                var f = line.Split('\t');
                // Answers every scene with "loaded" so the host goes on to spawn.
                if (f[0] == "scene") client.Send("loaded", f[1]);
                if (f[0] == "spawn")
                    foreach (var id in new[] { "99999", f[1] }) client.Send("msg", "LorbeRio.shops.slot?", SlotInfo.Ask(ulong.Parse(id)));
                // Collects every message the host sends back.
                if (f[0] == "msg") answers.Add(f[1] + " " + f[2]);
            }
        }
        HostGame.Output(host);

        // The two mod slots are answered, with their tags as placed; game slots, items and the id
        // not spawned are not.
        Assert.Equal(2, answers.Count);
        // Every answer is a slot description.
        Assert.All(answers, a => Assert.StartsWith("LorbeRio.shops.slot ", a));
        // The cart's tag position is sent as placed, with hidden flag 0; bare is sent with flag 1.
        Assert.Contains(answers, a => a.Contains("|0,0.4,0.1|") && a.EndsWith("|0|golf:cart"));
        Assert.Contains(answers, a => a.EndsWith("|1|golf:bare"));
    }

    /// <summary>The test as the other side of the link: tab-separated lines over one connection.</summary>
    private sealed class Peer : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly StreamReader _in;
        private readonly StreamWriter _out;

        public Peer(TcpClient tcp)
        {
            _tcp = tcp;
            var s = tcp.GetStream();
            // A read waits at most 30 s and then throws, so a silent peer cannot hang the test.
            s.ReadTimeout = 30_000;
            _in = new StreamReader(s);
            // AutoFlush sends each line at once, and "\n" ends lines the same way on every
            // platform.
            _out = new StreamWriter(s) { AutoFlush = true, NewLine = "\n" };
        }

        /// <summary>Connects to the host program once it listens.</summary>
        public static Peer Connect(int port)
        {
            // Retries up to 300 times, 100 ms apart, about 30 s in all; after that the filter is
            // false and the SocketException escapes.
            for (int i = 0; ; i++)
                try { var t = new TcpClient(); t.Connect(IPAddress.Loopback, port); return new Peer(t); }
                catch (SocketException) when (i < 300) { Thread.Sleep(100); }
        }

        public string Read() => _in.ReadLine();
        /// <summary>
        /// One line per message, with its fields joined by tabs.
        /// </summary>
        public void Send(params string[] fields) => _out.WriteLine(string.Join("\t", fields));
        public void Dispose() => _tcp.Dispose();
    }
}

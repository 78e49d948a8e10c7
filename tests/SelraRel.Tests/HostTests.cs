/*
 * Covers three host pieces: SingleInstance forwarding paths from a second start to the first over
 * its pipe, UpdateService reading its feed and channel from SELRAREL_FEED, and DocumentSession
 * resolving content URLs by document id.
 */
using SelraRel.Documents;
using SelraRel.Host;
using SelraRel.Updater;

namespace SelraRel.Tests;

public sealed class HostTests
{
    [Fact]
    public void A_second_instance_is_not_first_and_forwards_its_files_to_the_first_even_while_it_is_busy()
    {
        // With no first instance listening, a forward gives up quietly.
        SingleInstance.Forward([@"C:\date\pierdut.xlsx"]);

        // Built only after the first Forward has given up. It can be first only if no other
        // SelraRel instance holds the mutex for this user.
        using var first = new SingleInstance();
        Assert.True(first.IsFirst);
        var received = new System.Collections.Concurrent.BlockingCollection<string[]>();
        using var busy = new ManualResetEventSlim();
        // The callback stays busy until the test ends, as a slow open would.
        first.Listen(files => { received.Add(files); busy.Wait(); });

        using (var second = new SingleInstance())
        {
            Assert.False(second.IsFirst);
            SingleInstance.Forward([@"C:\date\a.xlsx", @"C:\date\b c.docx"]);
            Assert.True(received.TryTake(out var one, TimeSpan.FromMinutes(1)));
            SingleInstance.Forward([@"C:\date\c.pdf"]);
            Assert.True(received.TryTake(out var two, TimeSpan.FromMinutes(1)));
            // The path containing a space stays whole, because forwarded paths are split only on
            // newlines.
            Assert.Equal([[@"C:\date\a.xlsx", @"C:\date\b c.docx"], [@"C:\date\c.pdf"]], new[] { one, two });
        }
        // Releases the callbacks still blocked on busy.
        busy.Set();
    }

    [Fact]
    public void The_feed_comes_from_SELRAREL_FEED_and_its_last_segment_is_the_channel()
    {
        // The surrounding spaces are trimmed from Feed, the trailing slash is kept, and the
        // channel is the last non-empty segment.
        Environment.SetEnvironmentVariable("SELRAREL_FEED", " https://actualizari.example/selrarel/beta/ ");
        try
        {
            var updates = new UpdateService();
            Assert.Equal("https://actualizari.example/selrarel/beta/", updates.Feed);
            Assert.Equal("beta", updates.Channel);
            Assert.False(updates.IsInstalled);
        }
        finally { Environment.SetEnvironmentVariable("SELRAREL_FEED", null); }
    }

    [Fact]
    public void Document_urls_resolve_by_id_and_ids_are_never_reused()
    {
        var session = new DocumentSession();
        var sheet = session.Register("/date/a.xlsx", DocumentKind.Sheet);
        var doc = session.Register("/date/b.docx", DocumentKind.Doc);

        Assert.Same(sheet, session.ByContentUrl("/_doc/" + sheet.Id));
        // A payload URL with an extra path and a query string still resolves by its id.
        Assert.Same(doc, session.ByContentUrl("/_date/" + doc.Id + "/x?v=2"));
        Assert.True(DocumentSession.IsPayloadUrl("/_date/" + doc.Id));
        Assert.False(DocumentSession.IsPayloadUrl("/_doc/" + doc.Id));
        Assert.Null(session.ByContentUrl("/_doc/d99"));
        Assert.Null(session.ByContentUrl("/altceva/" + sheet.Id));
        // Open paths are matched without regard to case.
        Assert.True(session.IsOpen("/DATE/A.XLSX"));

        session.Close(sheet.Id);
        var next = session.Register("/date/a.xlsx", DocumentKind.Sheet);
        Assert.Null(session.ByContentUrl("/_doc/" + sheet.Id));
        // Re-registering the same path after Close gives a new id, and the old id no longer
        // resolves.
        Assert.NotEqual(sheet.Id, next.Id);
    }
}

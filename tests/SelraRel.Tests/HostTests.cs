using SelraRel.Documents;
using SelraRel.Host;
using SelraRel.Updater;

namespace SelraRel.Tests;

public sealed class HostTests
{
    [Fact]
    public async Task A_second_instance_is_not_first_and_forwards_its_files_to_the_first()
    {
        using var first = new SingleInstance();
        Assert.True(first.IsFirst);
        var received = new TaskCompletionSource<string[]>();
        first.Listen(files => received.TrySetResult(files));

        using (var second = new SingleInstance())
        {
            Assert.False(second.IsFirst);
            SingleInstance.Forward([@"C:\date\a.xlsx", @"C:\date\b c.docx"]);
        }

        Assert.Equal([@"C:\date\a.xlsx", @"C:\date\b c.docx"], await received.Task.WaitAsync(TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void The_feed_comes_from_SELRAREL_FEED_and_its_last_segment_is_the_channel()
    {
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
        Assert.Same(doc, session.ByContentUrl("/_date/" + doc.Id + "/x?v=2"));
        Assert.True(DocumentSession.IsPayloadUrl("/_date/" + doc.Id));
        Assert.False(DocumentSession.IsPayloadUrl("/_doc/" + doc.Id));
        Assert.Null(session.ByContentUrl("/_doc/d99"));
        Assert.Null(session.ByContentUrl("/altceva/" + sheet.Id));
        Assert.True(session.IsOpen("/DATE/A.XLSX"));

        session.Close(sheet.Id);
        var next = session.Register("/date/a.xlsx", DocumentKind.Sheet);
        Assert.Null(session.ByContentUrl("/_doc/" + sheet.Id));
        Assert.NotEqual(sheet.Id, next.Id);
    }
}

using System;
using System.Collections.Concurrent;
using System.IO;
using Xunit;

// The stand-in reader reads CARD_SWIPE_FILE from the environment, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base of the tests that drive the stand-in reader: the events that a test names, in order, and
/// the card that the reader swipes when it starts recording.
/// </summary>
public abstract class ReaderTest : IDisposable
{
    protected readonly BlockingCollection<string> m_events = new BlockingCollection<string>();
    string m_cardFile;

    protected void expectEvents(params string[] names)
    {
        foreach (string name in names)
        {
            string next;
            Assert.True(m_events.TryTake(out next, 5000), "no " + name);
            Assert.Equal(name, next);
        }
    }

    protected void expectNoEvent()
    {
        string next;
        Assert.False(m_events.TryTake(out next, 300), next);
    }

    protected static string sampleCardFile = Path.Combine(AppContext.BaseDirectory, "card.txt");

    protected void swipeCardFile(string cardFile)
    {
        Environment.SetEnvironmentVariable("CARD_SWIPE_FILE", cardFile);
    }

    protected void swipeCard(params string[] fields)
    {
        m_cardFile = Path.GetTempFileName();
        File.WriteAllLines(m_cardFile, fields);
        swipeCardFile(m_cardFile);
    }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("CARD_SWIPE_FILE", null);
        if (m_cardFile != null)
        {
            File.Delete(m_cardFile);
        }
    }
}

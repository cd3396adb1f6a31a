// Stand-in for the CloudOnce leaderboard service: no game service is here; a submitted score is
// printed.
using System;

namespace CloudOnce
{
    public static class Leaderboards
    {
        public static Leaderboard Main { get; } = new Leaderboard("Main");
    }

    public class Leaderboard
    {
        readonly string id;

        public Leaderboard(string id) => this.id = id;

        public void SubmitScore(long score) => Console.WriteLine("Leaderboard " + id + ": " + score);
    }
}

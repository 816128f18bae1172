// Stand-in for the app that UpdateProgress waits for, which this project doesn't hold. Its file
// carries the product version 2.0.0, and it only stays running until it is killed. Start it with
// stubs/start-app.sh so that the window can see it.
using System.Threading;

static class SampleApp {
    static void Main() { Thread.Sleep(Timeout.Infinite); }
}

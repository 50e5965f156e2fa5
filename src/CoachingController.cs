namespace InFalsusPractice
{
    public sealed class CoachingController
    {
        public void NewRun() { }

        public void Poll() { }

        public void CloseView() { }

        public void Submit(CoachingRun run) { }
    }
}

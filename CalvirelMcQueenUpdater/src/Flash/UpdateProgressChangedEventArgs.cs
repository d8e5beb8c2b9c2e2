/*
 * Carries one progress report from the flasher: a percentage, plus the bytes done and the total
 * expected.
 */
namespace Calvirel.McQueenUpdater.Flash
{
    public class UpdateProgressChangedEventArgs
    {
        public double ProgressPercentage { get; set; }

        public long BytesWrited { get; set; }

        public long TotalBytesToWrite { get; set; }
    }
}

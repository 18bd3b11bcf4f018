/*
 * Plain data holder for one exercise: an id, its text and two audio file names.
 */
namespace PitchContour.ViewModels
{
    public class Exercise
    {
        public int Id { get; set; }

        public string Text { get; set; }

        public string SampleAudioName { get; set; }

        public string UserAudioName { get; set; }
    }
}

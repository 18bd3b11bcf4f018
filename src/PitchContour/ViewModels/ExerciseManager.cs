/*
 * The exercises, in the order they are taken, and the one the learner is on. They are read once
 * from Exercises.xml, embedded beside this file.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace PitchContour.ViewModels
{
    public class ExerciseManager
    {
        private static readonly ExerciseManager instance = new ExerciseManager();
        private readonly List<Exercise> exercises;
        private int current;

        private ExerciseManager()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(List<Exercise>), new XmlRootAttribute("Exercises"));
            using (Stream stream = typeof(ExerciseManager).Assembly.GetManifestResourceStream("PitchContour.ViewModels.Exercises.xml"))
            {
                exercises = (List<Exercise>)serializer.Deserialize(stream);
            }
        }

        public static ExerciseManager Instance
        {
            get { return instance; }
        }

        public Exercise CurrentExercise
        {
            get { return exercises[current]; }
        }

        public bool CanMovePrevious
        {
            get { return current > 0; }
        }

        public bool CanMoveNext
        {
            get { return current < exercises.Count - 1; }
        }

        /// <summary>Moves to the previous exercise; answers false, and stays, at the first.</summary>
        public bool MovePrevious()
        {
            if (!CanMovePrevious)
                return false;
            current--;
            return true;
        }

        /// <summary>Moves to the next exercise; answers false, and stays, at the last.</summary>
        public bool MoveNext()
        {
            if (!CanMoveNext)
                return false;
            current++;
            return true;
        }
    }
}

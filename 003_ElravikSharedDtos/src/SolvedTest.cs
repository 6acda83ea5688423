using System;

namespace Elravik.Shared.Dtos
{
    /// <summary>
    /// A quiz a learner has solved; QuizId is a Guid while TestId is an int, so the two identifiers
    /// are kept separately.
    /// </summary>
    public class SolvedTest
    {
        public Guid QuizId { get; set; }
        public string TestName { get; set; }
        
        /// <summary>
        /// Date and time when the test was solved
        /// </summary>
        public DateTime SolvedDate { get; set; }
        
        /// <summary>
        /// Classroom/Sınıf ID
        /// </summary>
        public int ClassroomId { get; set; }
        
        /// <summary>
        /// Classroom/Sınıf name
        /// </summary>
        public string ClassroomName { get; set; }
        
        /// <summary>
        /// Test ID
        /// </summary>
        public int TestId { get; set; }
        
        /// <summary>
        /// When true, parents may see this solved test.
        /// </summary>
        public bool IsVisibleParent { get; set; }
    }
}

/*
 * Holds an examination's data: question entries, each tagged with a category, plus a record of the
 * case, subject, sex flag and question list.
 */
using Pelrerio.Libs;

namespace USBPolygraph2
{
    public class EQuestions
    {
        public string sQuestion;
        /// <summary>
        /// The one-argument constructor leaves this initializer untouched, so its questions stay
        /// Relevant.
        /// </summary>
        public QuestionCategory category = QuestionCategory.Relevant;

        public EQuestions(string q)
        {
            this.sQuestion = q;
        }
        public EQuestions(string q, QuestionCategory category)
        {
            this.sQuestion = q;
            this.category = category;
        }
    }

    public class GameInfo
    {
        public string sCase;
        public string sSubject;
        public bool bIsMale;

        public swObjectList<EQuestions> questionList;

        public GameInfo()
        {
            sCase = "Stolen money";
            sSubject = "John Doe";
            bIsMale = true;
            // The list starts with no questions.
            questionList = new swObjectList<EQuestions>();
        }
    }
}

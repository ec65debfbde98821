/*
 * Picks stock control questions for an exam: n different questions at random from the localized
 * comparison questions, each a bias question whose honest answer is Yes.
 */
using Pelrerio.Libs;

namespace USBPolygraph2
{
    public class ControlQuestion
    {
        public string sQ;
        public bool bIsSelected;
        public bool bBiasQ;
        public bool bIsYesCorrect;
    }

    public class ControlQuestions
    {
        public swObjectList<ControlQuestion> cqList = new swObjectList<ControlQuestion>();

        public ControlQuestions(int n)
        {
            int lang = (int)Form1.localized.mLanguage;
            string[,] bias = Form1.localized.BiasQuestions_Array;
            for (int i = 0; i < bias.GetLength(1); i++)
                cqList.Add(new ControlQuestion { sQ = bias[lang, i], bBiasQ = true, bIsYesCorrect = true });
            // Marks n distinct entries, chosen at random.
            for (int picked = 0; picked < n && picked < cqList.Count; )
            {
                ControlQuestion q = cqList[Form1.rand.Next(0, cqList.Count)];
                if (!q.bIsSelected) { q.bIsSelected = true; picked++; }
            }
        }

        public void Close()
        {
            cqList.Clear();
        }
    }
}

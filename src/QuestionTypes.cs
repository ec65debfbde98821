/*
 * Declares two enums: question categories with explicit numeric values, and the kinds of event an
 * exam logs.
 */
namespace USBPolygraph2
{
    public enum QuestionCategory { Irrelevant = 0, Control = 1, Relevant = 2 }

    public enum swExamEventType { BadBodyLanguage = 0, Buzzer = 1 }
}

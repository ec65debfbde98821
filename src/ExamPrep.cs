/*
 * The wizard pages between the question list and the exam: first the exam preparation steps,
 * then how to connect the subject with a live check of the three sensors below it. The check
 * polls the polygraph on a timer and feeds each reading to the SensorCheckPanel. Next on the last
 * page starts the exam.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using USBPolygraph2.UI;

namespace USBPolygraph2
{
    public class ExamPrep : Form
    {
        private readonly InstructionPanel.Kind kind;
        private SensorCheckPanel sensors;
        private Timer poll;

        public ExamPrep() : this(InstructionPanel.Kind.ExamPrep) { }

        public ExamPrep(InstructionPanel.Kind kind)
        {
            this.kind = kind;
            int lg = (int)Form1.localized.mLanguage;
            Text = kind == InstructionPanel.Kind.ExamPrep ? Form1.localized.Exam_PrepTxt_Array[lg] : Form1.localized.ConnectHumanTxt_Array[lg];
            ClientSize = new Size(640, 360);

            InstructionPanel info = new InstructionPanel(kind) { Location = new Point(20, 12), Size = new Size(600, 300) };
            Controls.Add(info);
            Button butBack = new Button { Name = "butBack", Text = Form1.localized.Back_Array[lg], Location = new Point(436, 324), Size = new Size(84, 26) };
            Button butNext = new Button { Name = "butNext", Text = Form1.localized.Next_Array[lg], Location = new Point(530, 324), Size = new Size(90, 26) };
            butBack.Click += delegate
            {
                WizardSkin.Navigate(this, kind == InstructionPanel.Kind.ExamPrep ? (Form)new Questions() : new ExamPrep());
            };
            butNext.Click += delegate
            {
                if (kind == InstructionPanel.Kind.ExamPrep) WizardSkin.Navigate(this, new ExamPrep(InstructionPanel.Kind.ConnectSubject));
                else WizardSkin.Navigate(this, new PolygraphForm(false));
            };
            Controls.Add(butBack);
            Controls.Add(butNext);

            WizardSkin skin = WizardSkin.Apply(this, kind == InstructionPanel.Kind.ExamPrep ? 2 : 3);
            if (kind == InstructionPanel.Kind.ConnectSubject)
            {
                sensors = new SensorCheckPanel();
                skin.AddBelow(sensors, 220);
                poll = new Timer { Interval = Math.Max(50, swPolyGraph.PollIntervalMs) };
                poll.Tick += delegate
                {
                    if (Form1.bDemoMode) Form1.myPolygraph.AddDemoReading();
                    else if (Form1.myPolygraph.bStarted) Form1.myPolygraph.RequestDataFromPolygraph();
                    sensors.AddSample();
                };
                poll.Start();
                FormClosed += delegate { poll.Stop(); poll.Dispose(); };
            }
        }
    }
}

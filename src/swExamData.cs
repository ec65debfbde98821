/*
 * Runs an exam as a list of steps, each step being a prompt, a control question, an exam question
 * or a baseline step. Each step is shown, answered and, for questions, timed, and the exam
 * questions are rated against the polygraph's stored sample data. The caller fills QData through
 * the Add methods, then calls Update repeatedly and forwards button clicks to ButtonClicked.
 * Update shows the current step and waits out the analysis delay. ButtonClicked records answers
 * and moves on or starts that delay. Baselines and ratings are kept on the shared
 * Form1.myPolygraph. Because CalculateDeception compares against those baselines, control
 * questions and the baseline step must sit in QData before the exam questions.
 */
using System;
using System.Management;
using System.Windows.Forms;
using Pelrerio.Libs;
using USBPolygraph2;

namespace USBPolygraph2
{
    /// <summary>
    /// One exam step: its kind, its display text, the subject's answer, the range of sample indices
    /// recorded for it, and the rating it finally receives.
    /// </summary>
    public class swExamDatum
    {
        // NONE - no question type
        // Q_CONTROL  - asks yes/no control question
        // Q_EXAM   - asks yes/no exam question
        // EXAMINER_PROMPT - asks examer a prompt
        // SUBJECT_PROMPT - asks subject a prompt
        // CALCULATING_BASELINES - let the subject know what we are doing
        public enum QType { NONE, Q_CONTROL, Q_EXAM,
            EXAMINER_PROMPT, SUBJECT_PROMPT, CALCULATING_BASELINES };

        // NONE - couldnt determine
        // Truth - Subjects truth response
        // Lie - Subject lied
        // Unknown - Subject was nervous but couldnt determine lie or truth
        public enum TRUTHLIE { NONE, TRUTH, LIE, UNKNOWN };

        public QType qType;
        public string sQuestion;
        public bool bResponse;
        /// <summary>
        /// Index into Form1.myPolygraph.data where this question's samples begin; it is set when
        /// Update first shows the question.
        /// </summary>
        public int nDataStartIndex;
        /// <summary>
        /// Sample index at the moment the subject clicked an answer.
        /// </summary>
        public int nDataAnsweredIndex;
        /// <summary>
        /// Last sample index that belongs to this question; it is set once the analysis delay ends.
        /// Until then it stays 0, so an unmeasured step covers only sample 0.
        /// </summary>
        public int nDataEndIndex;
        /// <summary>
        /// Set by Update the first time the step is shown. CalculateBaseLines stops at the first
        /// step where this is still false.
        /// </summary>
        public bool bQuestionAsked;
        /// <summary>
        /// Read only by CalculateDeception here. When true, it adds a fixed 0.23 to the score
        /// instead of a random amount.
        /// </summary>
        public bool bBadBodyLanguage;
        public bool bBuzzer;
        /// <summary>
        /// Marks a control question whose answer is checked against biasCorrectAnswer when
        /// baselines are built.
        /// </summary>
        public bool biasQuestion;
        public bool biasCorrectAnswer;


       /// <summary>
       /// Rating given by CalculateDeception. It stays NONE for every step that is not an exam
       /// question.
       /// </summary>
       public TRUTHLIE QuestionResult;

        public swExamDatum(QType qType, string sQuestion, bool biasQ, bool biasCorrectAnswer)
        {
            this.qType = qType;
            this.sQuestion = sQuestion;
            this.biasQuestion = biasQ;
            this.biasCorrectAnswer = biasCorrectAnswer;

            // Language sentence cat
            int area = (int)Form1.localized.mLanguage;

            {
                // Exam questions, control questions and subject prompts get the localized
                // Read_Array text and ": " put in front of them. Examiner prompts and the baseline
                // step keep their text exactly as given.
                String sRead = Form1.localized.Read_Array[area];
                switch (qType)
                {
                    case QType.Q_EXAM:
                        this.sQuestion = sRead + ": " + this.sQuestion;
                        break;
                    case QType.Q_CONTROL:
                        this.sQuestion = sRead + ": " + this.sQuestion;
                        break;
                    case QType.SUBJECT_PROMPT:
                        this.sQuestion = sRead + ": " + this.sQuestion;
                        break;
                }
            }
            bResponse = false;
            nDataStartIndex = 0;
            nDataAnsweredIndex = 0;
            nDataEndIndex = 0;
            QuestionResult = TRUTHLIE.NONE;
            bQuestionAsked = false;
            bBadBodyLanguage = false;
            bBuzzer = false;
        }
    };


    /// <summary>
    /// Drives the exam as a small state machine. It moves through QData one step at a time through
    /// the substates INIT, WAIT_FOR_USER_INPUT and WAIT_FOR_TIME_DELAY. It also owns the prompt
    /// label and the two buttons that it positions on gameScreen.
    /// </summary>
    public class swExamData
    {
        // INIT - normal waiting
        // WAIT_FOR_USER_INPUT - we are waiting for the users to press the question button
        // WAIT_FOR_TIME_DELAY - we are waiting 30 seconds to get the responses after the user hits a button

        public const int nNumControlQuestions = 5;
        /// <summary>
        /// Weights applied to bl_bias: a correct bias answer adds 1 and a wrong one subtracts
        /// BAD_BIAS. CalculateDeception also uses BAD_BIAS to scale the penalty.
        /// </summary>
        public const int BAD_BIAS = 10, GOOD_BIAS = 1;
        public const int ANALYZE_TIME_SEC = 30;
        public enum SUBSTATE { INIT, WAIT_FOR_USER_INPUT, WAIT_FOR_TIME_DELAY };

        /// <summary>
        /// Position of the current step in QData. Once it reaches QData.Count, Update marks the
        /// test complete.
        /// </summary>
        public int nCurExamDatum;
        public SUBSTATE nLastSubState;
        public SUBSTATE nCurSubState;
        public bool bTestComplete;
        public swObjectList<swExamDatum> QData;
        Label promptText;
        Button lButton, rButton;
        int buttonYPos;
        int buttonWidth;
        /// <summary>
        /// Deadline for the current analysis wait, set to 30 seconds after an answer click. While
        /// paused, it is pushed out again on every Update call.
        /// </summary>
        DateTime flowWaitTime;

        PolygraphForm gameScreen;

        public swExamData(PolygraphForm gameScreen, Label promptText, int buttonYPos, int buttonWidth,
            Button lButton, Button rButton)
        {
            this.gameScreen = gameScreen;
            this.buttonYPos = buttonYPos;
            this.buttonWidth = buttonWidth;
            this.promptText = promptText;
            this.lButton = lButton;
            this.rButton = rButton;
            QData = new swObjectList<swExamDatum>();
            nCurExamDatum = 0;
            nCurSubState = SUBSTATE.INIT;
            nLastSubState = SUBSTATE.INIT;
            bTestComplete = false;
            // The baseline registers are reset here and again at the start of CalculateBaseLines,
            // so a new exam never inherits earlier baselines.
            Form1.myPolygraph.initBaselineRegisters();
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Returns the first step whose start-to-end sample range contains fdi, or null if none
        /// does. Steps not yet measured have start and end both 0, so index 0 matches the first
        /// such step in the list.
        /// </summary>
        public swExamDatum FindDatumIndex(int fdi)
        {
            for(int n = 0; n < QData.Count; n++)
            {
                if(fdi >= QData[n].nDataStartIndex && 
                    fdi <= QData[n].nDataEndIndex)
                        {
                    return QData[n];
                    }
            }
            return null;
                }

        /// <summary>
        /// Builds the baselines from the control questions asked so far, in two passes over their
        /// samples. The first pass updates the bias score and widens the high/low registers. The
        /// second pass averages only samples that equal neither extreme. Example: control pulses
        /// 70, 72, 75, 80 that set low 70 and high 80 give (72+75)/2 = 73. If every sample equals
        /// an extreme, the count is 0 and the old average is left unchanged.
        /// </summary>
        public void CalculateBaseLines()
        {
            uint tPulse = 0, tBreath = 0, tSkin = 0;
            int pCount = 0, bCount = 0, sCount = 0;

            Form1.myPolygraph.initBaselineRegisters();

            for (int n = 0; n < QData.Count; ++n)
            {
                swExamDatum d = QData[n];

                // Steps are asked in order, so the first unasked step ends the scan. Control
                // questions placed after it are ignored.
                if (d.bQuestionAsked == false) break;

                if (d.qType == swExamDatum.QType.Q_CONTROL)
                {
                    // Example: four correct bias answers and one wrong one change bl_bias by +4 -
                    // 10 = -6. That negative total later adds to the deception score of every exam
                    // question.
                    if (d.biasQuestion)
                    {
                        if (d.biasCorrectAnswer == d.bResponse)
                        {
                            Form1.myPolygraph.bl_bias += GOOD_BIAS;
                        }
                        else
                        {
                            Form1.myPolygraph.bl_bias -= BAD_BIAS;
                        }
                    }

                    ++Form1.myPolygraph.bl_count;

                    for (int m = d.nDataStartIndex; m <= d.nDataEndIndex; m++)
                    {
                        // Indices outside the recorded data are skipped, so a range that extends
                        // past the last sample does not throw.
                        if (m >= 0 && m < Form1.myPolygraph.data.Count)
                        {
                            swPolyGraphData p = Form1.myPolygraph.data[m];
                            if (p.nPulse > Form1.myPolygraph.bl_pulse_high) Form1.myPolygraph.bl_pulse_high = p.nPulse;
                            if (p.nPulse < Form1.myPolygraph.bl_pulse_low) Form1.myPolygraph.bl_pulse_low = p.nPulse;
                            if (p.nBreath > Form1.myPolygraph.bl_breath_high) Form1.myPolygraph.bl_breath_high = p.nBreath;
                            if (p.nBreath < Form1.myPolygraph.bl_breath_low) Form1.myPolygraph.bl_breath_low = p.nBreath;
                            if (p.nSkin > Form1.myPolygraph.bl_skin_high) Form1.myPolygraph.bl_skin_high = p.nSkin;
                            if (p.nSkin < Form1.myPolygraph.bl_skin_low) Form1.myPolygraph.bl_skin_low = p.nSkin;
                        }

                    }
                }
            }

            // The second pass needs the final extremes from the first pass. Merging the two loops
            // would exclude values against extremes that were still changing.
            for (int n = 0; n < QData.Count; ++n)
            {
                swExamDatum d = QData[n];
                if (d.bQuestionAsked == false) break;

                if (d.qType == swExamDatum.QType.Q_CONTROL)
                {
                    for (int m = d.nDataStartIndex; m <= d.nDataEndIndex; m++)
                    {
                        if (m >= 0 && m < Form1.myPolygraph.data.Count)
                        {
                            swPolyGraphData p = Form1.myPolygraph.data[m];
                            if (p.nPulse != Form1.myPolygraph.bl_pulse_high && p.nPulse != Form1.myPolygraph.bl_pulse_low)
                            { ++pCount; tPulse += (uint)p.nPulse; }

                            if (p.nBreath != Form1.myPolygraph.bl_breath_high && p.nBreath != Form1.myPolygraph.bl_breath_low)
                            { ++bCount; tBreath += (uint)p.nBreath; }

                            if (p.nSkin != Form1.myPolygraph.bl_skin_high && p.nSkin != Form1.myPolygraph.bl_skin_low)
                            { ++sCount; tSkin += (uint)p.nSkin; }
                        }

                    }
                }
            }

            // The uint totals are cast to int before dividing, giving an integer average that
            // truncates any fraction.
            if (sCount > 0) Form1.myPolygraph.bl_skin_avg = (int)tSkin / sCount;
            if (bCount > 0) Form1.myPolygraph.bl_breath_avg = (int)tBreath / bCount;
            if (pCount > 0) Form1.myPolygraph.bl_pulse_avg = (int)tPulse / pCount;

            // Marks the baselines as ready on the polygraph object.
            Form1.myPolygraph.BaseLinesSet(true);
        }


        /// <summary>
        /// Places a Yes/No style pair of buttons around the screen centre. The larger label's
        /// character count is subtracted as if it were pixels.
        /// </summary>
        public void setPromptButtons(string lbName, string rbName)
        {
            // Get left button location. 
            // We take the width of the entire sentence and calc left button X position
            // Figure out the larger of the two strings
            int mw = lbName.Length;
            if (rbName.Length > mw) mw = rbName.Length;


            // Get right button location. 
            // We take the width of the entire sentence and calc right button X position

            int lleft = gameScreen.Width / 2 - (mw / 2) - buttonWidth / 2 - 45;
            int rleft = gameScreen.Width / 2 - (mw / 2) - buttonWidth / 2 + 45;
            if (lleft < 0) lleft = 0;
            // Example: screen width 800, buttonWidth 100, longest label 3 characters gives lleft =
            // 400-1-50-45 = 304 and rleft = 394. rleft is then raised to 400, so the right button
            // never starts left of the centre.
            if (rleft < gameScreen.Width/2) rleft = gameScreen.Width / 2;

            lButton.Text = lbName;
            lButton.Left = lleft;
            lButton.Top = buttonYPos;
            lButton.Visible = true;

            rButton.Text = rbName;
            rButton.Left = rleft;
            rButton.Top = buttonYPos;
            rButton.Visible = true;
        }

        /// <summary>
        /// Shows a single centred button for prompts and the baseline step and hides the right one.
        /// ButtonClicked therefore only ever sees left clicks for these steps.
        /// </summary>
        public void setPromptButtons(string cbName)
        {
            lButton.Visible = true;
            lButton.Text = cbName;
            lButton.Left = gameScreen.Width / 2 - cbName.Length / 2 - buttonWidth / 2 ;
            lButton.Top = buttonYPos;

            rButton.Visible = false;
        }

        public void hidePromptButtons()
        {
            lButton.Visible = false;
            rButton.Visible = false;
        }

        public bool IsAnalyzing
        {
            get { return nCurSubState == SUBSTATE.WAIT_FOR_TIME_DELAY; }

        }

        /// <summary>
        /// Seconds remaining in the analysis wait, clamped to 0. It is also 0 whenever no wait is
        /// running.
        /// </summary>
        public double AnalyzeSecondsLeft
        {
            get
            {
                if (IsAnalyzing == false) return 0;

                double r = (flowWaitTime - DateTime.Now).TotalSeconds;
                if (r < 0) return 0;

                return r;
            }
        }

        /// <summary>
        /// Returns null once every step has been used or if the index has moved out of range.
        /// </summary>
        public swExamDatum CurrentDatum
        {
            get
            {
                if (QData == null || nCurExamDatum < 0 || nCurExamDatum >= QData.Count) return null;
                return QData[nCurExamDatum];
            }
        }

        /// <summary>
        /// Resetting to INIT before advancing lets the next Update call show the new step from
        /// scratch.
        /// </summary>
        public void NextQuestion()
        {
            ChangeSubState(SUBSTATE.INIT);
            ++nCurExamDatum;
        }

        public void ChangeSubState(SUBSTATE st)
        {
            nLastSubState = nCurSubState;
            nCurSubState = st;
        }

        /// <summary>
        /// Sample index used to mark a question's start, answer and end. It is one less than the
        /// polygraph's lastIndex.
        /// </summary>
        public int GetCurentDataIndex()
        {
            return Form1.myPolygraph.lastIndex - 1;
        }

        // Handle when the user hits a button and advances the question process
        public void ButtonClicked(Boolean leftClicked)
        {
            // Click handler. It does something only in WAIT_FOR_USER_INPUT, so clicks during INIT
            // or during the analysis wait are ignored. Prompts just advance, and the baseline step
            // calculates baselines first. Questions store the answer (left means yes) and start a
            // 30 second wait, which Update completes.
            if (QData == null) return;
            if (nCurExamDatum < QData.Count)
            {
                // Language lookup
                int area = (int)Form1.localized.mLanguage;
                String sCQ = Form1.localized.Analyze_CQ_Array[area];
                String sEQ = Form1.localized.Analyze_EQ_Array[area];
                {
                    swExamDatum d = QData[nCurExamDatum];
                    switch (nCurSubState)
                {
                    case SUBSTATE.INIT:
                        break;
                    case SUBSTATE.WAIT_FOR_USER_INPUT:
                        switch (d.qType)
                        {
                            case swExamDatum.QType.CALCULATING_BASELINES:
                                CalculateBaseLines();
                                NextQuestion();
                                break;

                            case swExamDatum.QType.SUBJECT_PROMPT:
                                NextQuestion();
                                break;

                            case swExamDatum.QType.EXAMINER_PROMPT:
                                NextQuestion();
                                break;

                            case swExamDatum.QType.Q_CONTROL:
                                d.bResponse = leftClicked;
                                d.nDataAnsweredIndex = GetCurentDataIndex();
                                hidePromptButtons();
                            
                                SetPromptText(sCQ + "...");
                                ChangeSubState(SUBSTATE.WAIT_FOR_TIME_DELAY);
                                // Update compares DateTime.Now with this deadline on each call.
                                // The question is closed only after the full 30 seconds of
                                // samples.
                                flowWaitTime = DateTime.Now.AddSeconds(ANALYZE_TIME_SEC);
                                break;
                            case swExamDatum.QType.Q_EXAM:
                                d.bResponse = leftClicked;

                                d.nDataAnsweredIndex = GetCurentDataIndex();
                                hidePromptButtons();
                                SetPromptText(sEQ + "...");
                                ChangeSubState(SUBSTATE.WAIT_FOR_TIME_DELAY);
                                flowWaitTime = DateTime.Now.AddSeconds(ANALYZE_TIME_SEC);
                                break;
                        }
                        break;
                }
            }
        }
    }

        public void SetPromptText(String str)
        {
            promptText.Text = str;
            // Centres the label using its current Width, which the control may have resized after
            // the text changed. A label wider than the screen is pinned to the left edge.
            int left = gameScreen.Width / 2 - promptText.Width / 2;
            if (left < 0) left = 0;
            promptText.Left = left;
        }

        /// <summary>
        /// Rates the current exam question from its samples with an additive score. The parts are
        /// body language or random noise, buzzer, bias penalty, pulse and skin drift, trimmed
        /// averages against baseline, and peaks against baseline highs. The score is scaled to a
        /// percentage, and a random draw then picks the result inside one of three bands.
        /// </summary>
        public void CalculateDeception()
        {
            swExamDatum d = QData[nCurExamDatum];
            int s = d.nDataStartIndex;
            int r = d.nDataEndIndex;

            int biasPercent = Form1.myPolygraph.bl_bias;
            bool badBody = d.bBadBodyLanguage;
            bool buzzer = d.bBuzzer;

            // PULSE
            int p1 = 0;
            uint p2 = 0;
            int hop = 0;
            // Minimums start at Int32.MaxValue and maximums at 0, so the first in-range sample
            // sets both.
            int minp = Int32.MaxValue, maxp = 0;
            int p1prev = 0;
            // What is the consecutive delta in pulse

            // BREATH
            uint b2 = 0;
            int hob = 0;
            int minb = Int32.MaxValue, maxb = 0;

            // SKIN
            int s1 = 0;
            uint s2 = 0;
            int hos = 0;
            int mins = Int32.MaxValue, maxs = 0;
            int s1prev = 0;
            // what is the consecutive delta in skin
            for (int n = s; n <= r; n++)
            {
                if (n >= 0 && n < Form1.myPolygraph.data.Count)
                {
                    swPolyGraphData t = Form1.myPolygraph.data[n];
                    if (t.nPulse < minp) minp = t.nPulse;
                    if (t.nPulse > maxp) maxp = t.nPulse;

                    if (t.nBreath < minb) minb = t.nBreath;
                    if (t.nBreath > maxb) maxb = t.nBreath;

                    if (t.nSkin < mins) mins = t.nSkin;
                    if (t.nSkin > maxs) maxs = t.nSkin;


                    // Summing consecutive differences telescopes to the last sample minus the
                    // first. Example: pulses 70, 74, 73 give (74-70)+(73-74) = 3. This holds when
                    // every index in the range exists; otherwise the first sample found is
                    // measured from 0.
                    if (n != s)
                    {
                        p1 += (t.nPulse - p1prev);
                        s1 += (t.nSkin - s1prev);
                    }
                    s1prev = t.nSkin;
                    p1prev = t.nPulse;

                }
            }
            int ipCount = 0;
            int ibCount = 0;
            int isCount = 0;
            // The question's own trimmed averages, built the same way as the baselines: samples
            // equal to this range's min or max are left out.
            for (int n = s; n <= r; n++)
           {
                if (n >= 0 && n < Form1.myPolygraph.data.Count)
                {
                    swPolyGraphData t = Form1.myPolygraph.data[n];
                    if (t.nPulse != minp && t.nPulse != maxp) { p2 += (uint)t.nPulse; ++ipCount; }


                    if (t.nBreath != minb && t.nBreath != maxb) { b2 += (uint)t.nBreath; ++ibCount; }
                    if (t.nSkin != mins && t.nSkin != maxs) { s2 += (uint)t.nSkin; ++isCount; }

                }
            }

            if (isCount > 0) hos = (int)s2 / isCount;
            if (ipCount > 0) hop = (int)p2 / ipCount;
            if (ibCount > 0) hob = (int)b2 / ibCount;

            
            float percentf = 0;
            // With no bad body language, rand.Next(0, 28) yields 0 to 27. This gives q from 0 to
            // 0.27 and a starting score from 0 to about 0.062.
            if (badBody) percentf = 0.23f; else
            {
                // We get some rando percentage from "bad body" language
                float q = Form1.rand.Next(0, 28) / 100f;
                percentf = 0.23f * q;
            }

            if(buzzer)
            {
                percentf += 0.20f;
            }
            // From biased answers
            if (biasPercent < 0)
            {
                // Counts bias questions across all of QData, including any not yet asked, with a
                // minimum of 1 to avoid dividing by zero.
                int bq = 0;
                for (int n = 0; n < QData.Count; ++n)
                {
                    if (QData[n].biasQuestion) ++bq;
                }
                if (bq < 1) bq = 1;
                // Example: bl_bias -15 with 3 bias questions gives bpc = 15/30 = 0.5, which adds
                // 0.055. The penalty is capped at 0.11 once bpc reaches 1.
                float bpc = -biasPercent / (float)(bq * BAD_BIAS);
                if (bpc > 1.0f) bpc = 1.0f;
                percentf += 0.11f * bpc;
            }

            // Based on the Delta Pulse
            if (p1 >= 20) percentf += 0.14f;
            else
            if (p1 >= 10) percentf += 0.105f;
            else
            if (p1 >= 5) percentf += 0.07f;
            else
            if (p1 >= 1) percentf += (0.035f);
            else

            if (p1 <= -20) percentf += (0.000f);
            else
            if (p1 <= -10) percentf += (0.007f);
            else
            if (p1 <= -5) percentf += (0.014f);
            else
            if (p1 <= 0) percentf += (0.007f);
            // Based on the average pulse
            if (hop == Form1.myPolygraph.bl_pulse_avg) percentf += (0.005f * 3.0f);
            else
            if (hop < Form1.myPolygraph.bl_pulse_avg) percentf += (0.000f);
            else
            if(hop > Form1.myPolygraph.bl_pulse_avg)
            {
                // Pulse is above the baseline average. The bonus is halved if the question's
                // minimum still dropped to the baseline low or below.
                if (minp <= Form1.myPolygraph.bl_pulse_low)
                {
                    percentf += 0.05f;
                }
                else percentf += (0.05f * 2.0f);
            }
            // Based on the Delta skin
            if (s1 >= 20) percentf += (0.11f);
            else
            if (s1 >= 10) percentf += (0.0825f);
            else
            if (s1 >= 5) percentf += (0.055f);
            else
            if (s1 >= 1) percentf += (0.055f / 2f);
            else

            if (s1 <= -20) percentf += (0.000f);
            else
            if (s1 <= -10) percentf += (0.011f/2);
            else
            if (s1 <= -5) percentf += (0.011f);
            else
            if (s1 <= 0) percentf += (0.011f/2);
            // Based on the average skin
            if (hos == Form1.myPolygraph.bl_skin_avg) percentf += (0.004f * 3.0f);
            else
            if (hos < Form1.myPolygraph.bl_skin_avg) percentf += (0.000f);
            else
            if(hos > Form1.myPolygraph.bl_skin_avg)
            {
                if (mins <= Form1.myPolygraph.bl_skin_low)
                {
                    percentf += 0.04f;
                }
                else percentf += 0.04f * 2.0f;
            }
            // Figure out high values
            if (maxp >= Form1.myPolygraph.bl_pulse_high) percentf += (0.0055f * 20.0f);
            else percentf += (0.0055f * 5f);

            // Peak terms are always added in one of two sizes. They contribute at least 0.0275 +
            // 0.02 + 0.01 for pulse, skin and breath.
            if (maxs >= Form1.myPolygraph.bl_skin_high) percentf += 0.08f;
            else percentf += 0.02f;

            if (maxb >= Form1.myPolygraph.bl_breath_high) percentf += 0.04f;
            else percentf += 0.01f;

            // Example: random start 0.032, pulse drift 12 (+0.105), pulse average above baseline
            // with a higher minimum (+0.10), skin drift 0 (+0.0055), skin average below baseline
            // (+0), pulse peak at baseline high (+0.11), other peaks below (+0.03). The total is
            // 0.38, which becomes 38.3 and falls in the middle band.
            percentf *= 100f;

            // At 45 or more, rand.Next(0, 100) < 90 accepts 90 of 100 values, so the result is a
            // lie 90% of the time and a truth otherwise.
            if (percentf >= 45.0f)
            {
                if (Form1.rand.Next(0, 100) < 90)
                {// Lie
                    d.QuestionResult = swExamDatum.TRUTHLIE.LIE;
                }
                else
                {// True
                    d.QuestionResult = swExamDatum.TRUTHLIE.TRUTH;
                }
            } else
            if (percentf >= 35.0f)
            {
                // In the 35 to 45 band, the first coin gives UNKNOWN half the time. A second coin
                // splits the rest, so TRUTH and LIE each get a quarter.
                if ((Form1.rand.Next() & 0x1) == 1)
                {// Unknown
                    d.QuestionResult = swExamDatum.TRUTHLIE.UNKNOWN;
                }
                else
                if ((Form1.rand.Next() & 0x1) == 1)
                {// True
                    d.QuestionResult = swExamDatum.TRUTHLIE.TRUTH;
                }
                else
                {
                    d.QuestionResult = swExamDatum.TRUTHLIE.LIE;
                }
            }
            else
            {// True
                {
                    // Below 35, the odds of the top band are reversed: 90% truth and 10% lie.
                    if (Form1.rand.Next(0, 100) < 90) d.QuestionResult = swExamDatum.TRUTHLIE.TRUTH;
                    else d.QuestionResult = swExamDatum.TRUTHLIE.LIE;
                }
            }
        }


        /// <summary>
        /// Called repeatedly by the caller. In INIT it shows the current step with its buttons,
        /// marks it asked and waits for input. In WAIT_FOR_TIME_DELAY it shows a countdown until
        /// the deadline passes. It then records the end index, rates exam questions and advances.
        /// </summary>
        public void Update(float elapsedTime, bool bPaused)
        {
            if (QData == null) return;

            // check for wait delay 
            if(bPaused)
            {
                // While paused, the deadline keeps moving 30 seconds ahead, so an interrupted
                // analysis restarts its full wait after the pause. No state changes while paused.
                flowWaitTime = DateTime.Now.AddSeconds(ANALYZE_TIME_SEC);
                return;
            }

            // Once the index passes the last step, every later call only sets bTestComplete.
            if (nCurExamDatum < QData.Count)
            {
                swExamDatum d = QData[nCurExamDatum];
                int area = (int)Form1.localized.mLanguage;

                {
                    String sNext = Form1.localized.Next_Array[area];
                    String sYes = Form1.localized.Yes_Array[area];
                    String sNo = Form1.localized.No_Array[area];
                    String sOk = Form1.localized.Ok_Array[area].ToUpper();

                    switch (nCurSubState)
                    {
                        case SUBSTATE.INIT:
                            switch (d.qType)
                            {
                                case swExamDatum.QType.CALCULATING_BASELINES:
                                    SetPromptText(d.sQuestion);
                                    setPromptButtons(sOk);
                                    ChangeSubState(SUBSTATE.WAIT_FOR_USER_INPUT);
                                    break;

                                case swExamDatum.QType.SUBJECT_PROMPT:
                                    SetPromptText(d.sQuestion);
                                    setPromptButtons(sNext);
                                    ChangeSubState(SUBSTATE.WAIT_FOR_USER_INPUT);
                                    break;

                                case swExamDatum.QType.EXAMINER_PROMPT:
                                    SetPromptText(d.sQuestion);
                                    setPromptButtons(sNext);
                                    ChangeSubState(SUBSTATE.WAIT_FOR_USER_INPUT);
                                    break;

                                case swExamDatum.QType.Q_CONTROL:
                                    d.nDataStartIndex = GetCurentDataIndex();
                                    SetPromptText(d.sQuestion);

                                    setPromptButtons(sYes, sNo);
                                    ChangeSubState(SUBSTATE.WAIT_FOR_USER_INPUT);
                                    // The start index is read again after the screen update. This
                                    // second value is the one kept.
                                    d.nDataStartIndex = GetCurentDataIndex();
                                    break;

                                case swExamDatum.QType.Q_EXAM:
                                    d.nDataStartIndex = GetCurentDataIndex();
                                    SetPromptText(d.sQuestion);
                                    setPromptButtons(sYes, sNo);
                                    ChangeSubState(SUBSTATE.WAIT_FOR_USER_INPUT);
                                    d.nDataStartIndex = GetCurentDataIndex();
                                    break;
                            }
                            d.bQuestionAsked = true;
                            break;
                        case SUBSTATE.WAIT_FOR_TIME_DELAY:
                            // Language variations
                            {
                                String sCQ = Form1.localized.Analyze_CQ_Array[area];
                                String sEQ = Form1.localized.Analyze_EQ_Array[area];
                                switch (d.qType)
                                {
                                    case swExamDatum.QType.Q_CONTROL:
                                        DateTime c = DateTime.Now;
                                        if (c >= flowWaitTime)
                                        {
                                            d.nDataEndIndex = GetCurentDataIndex();
                                            NextQuestion();
                                        }
                                        else
                                        {
                                            TimeSpan ts = (flowWaitTime - c);
                                            // Countdown text is two-digit seconds, a dot and the
                                            // tenths digit of the milliseconds. Example: 7.345
                                            // seconds left shows "07.3", 7.045 shows "07.0".
                                            string seconds = ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000").Substring(0, 1);
                                            SetPromptText(sCQ + ".." + seconds);
                                        }
                                        break;
                                    case swExamDatum.QType.Q_EXAM:
                                        DateTime c2 = DateTime.Now;
                                        if (c2 >= flowWaitTime)
                                        {
                                            d.nDataEndIndex = GetCurentDataIndex();
                                            // Only exam questions are rated. Control questions
                                            // just close their sample range for
                                            // CalculateBaseLines.
                                            CalculateDeception();
                                            NextQuestion();
                                        }
                                        else
                                        {
                                            TimeSpan ts = (flowWaitTime - c2);
                                            string seconds = ts.Seconds.ToString("00") + "." + ts.Milliseconds.ToString("000").Substring(0, 1);
                                            SetPromptText(sEQ + ".." + seconds);
                                        }
                                        break;

                                    case swExamDatum.QType.EXAMINER_PROMPT:
                                    case swExamDatum.QType.SUBJECT_PROMPT:
                                    case swExamDatum.QType.CALCULATING_BASELINES:
                                        break;
                                }
                            }
                            break;

                    }
                }
            }
            else bTestComplete = true;
        }

        /// <summary>
        /// Adds one step of any kind. It returns false only when QData is null.
        /// </summary>
        public bool AddQType(swExamDatum.QType qt, String sText, bool biasQ, bool biasCorrect)
        {
            if (QData == null) return false;
            QData.Add(new swExamDatum(qt, sText, biasQ, biasCorrect));
            return true;
        }

        public bool AddExamComplete()
        {
            if (QData == null) return false;
            // Language lookup
            int area = (int)Form1.localized.mLanguage;
            // The localized tables are indexed by language, then line. GetLength(1) is the number
            // of lines per language, and each line becomes its own examiner prompt.
            for (int n = 0; n < Form1.localized.Exam_Complete_Array.GetLength(1); ++n)
                QData.Add(new swExamDatum(swExamDatum.QType.EXAMINER_PROMPT, Form1.localized.Exam_Complete_Array[area, n], false, false));

            return true;
        }


        public bool AddInstructions()
        {
            if (QData == null) return false;
            // Language lookup
            int area = (int)Form1.localized.mLanguage;
            for (int n = 0; n < Form1.localized.Instructions_Array.GetLength(1); ++n)
                QData.Add(new swExamDatum(swExamDatum.QType.SUBJECT_PROMPT, Form1.localized.Instructions_Array[area,n], false, false));

            return true;
        }

        /// <summary>
        /// Keeps only Relevant questions from the list, in order, as exam questions. None of them
        /// count as bias questions.
        /// </summary>
        public bool AddExamQuestions(swObjectList<EQuestions> ql)
        {
            if (ql == null) return false;
            if (QData == null) return false;
            for (int n = 0; n < ql.Count; ++n)
            {
                if (ql[n].category == QuestionCategory.Relevant)
                {
                    QData.Add(new swExamDatum(swExamDatum.QType.Q_EXAM, ql[n].sQuestion, false, false));
                }
            }
            return true;
        }

        /// <summary>
        /// Every non-Relevant question becomes a control question. Only the Control category is a
        /// bias question, with yes as the expected answer. The return value is how many were added.
        /// </summary>
        public int AddUserControlQuestions(swObjectList<EQuestions> ql)
        {
            if (ql == null) return 0;
            if (QData == null) return 0;
            int result = 0;
            for (int n = 0; n < ql.Count; ++n)
            {
                if (ql[n].category != QuestionCategory.Relevant)
                {
                    bool biasQ = ql[n].category == QuestionCategory.Control;
                    QData.Add(new swExamDatum(swExamDatum.QType.Q_CONTROL, ql[n].sQuestion, biasQ, true));
                    ++result;
                }
            }
            return result;
        }

        public bool AddCalculatingBaselines()
        {
            if (QData == null) return false;

            // Language lookup
            int area = (int)Form1.localized.mLanguage;
            String s1 = Form1.localized.CalcBaselines_Array[area];
            QData.Add(new swExamDatum(swExamDatum.QType.CALCULATING_BASELINES, s1 + "...", false, false));
            return true;
        }

        /// <summary>
        /// Adds up to two generated control questions, each with a 50% chance, followed by every
        /// selected entry from a ControlQuestions list. The generated ones are never bias
        /// questions.
        /// </summary>
        public bool AddControlQuestions(int n)
        {
            if (QData == null) return false;

            // Language lookup
            int area = (int)Form1.localized.mLanguage;
            String s1 = Form1.localized.AreYouA_Array[area];
            String s2 = Form1.localized.Do_People_Array[area];
            String s3 = Form1.localized.Male_Array[area];

            if (Form1.gameInfo.bIsMale == false)
                s3 = Form1.localized.Female_Array[area];

            if ((Form1.rand.Next() & 1) == 0)
            {

                QData.Add(new swExamDatum(swExamDatum.QType.Q_CONTROL, s1 + " " + s3 + "?", false, false));

            }

            if (Form1.gameInfo.sSubject != null && Form1.gameInfo.sSubject.Length > 0 && (Form1.rand.Next() & 1) == 0)
            {
                // Skip first name
                String myName = Form1.gameInfo.sSubject;
                // Only the text before the first space of the subject string is used in the
                // question.
                int it = Form1.gameInfo.sSubject.IndexOf(" ");
                if (it != -1)
                {
                    myName = Form1.gameInfo.sSubject.Substring(0, it);
                }
                QData.Add(new swExamDatum(swExamDatum.QType.Q_CONTROL, s2 + " " + myName + "?", false, false));

            }
            {
                // Each selected entry brings its own bias flag and its yes-is-correct flag. These
                // later drive the bias score in CalculateBaseLines.
                ControlQuestions cq = new ControlQuestions(nNumControlQuestions);

                for (int m = 0; m < cq.cqList.Count; ++m)
                {
                    if (cq.cqList[m].bIsSelected) QData.Add(new swExamDatum(swExamDatum.QType.Q_CONTROL, cq.cqList[m].sQ, (cq.cqList[m].bBiasQ), cq.cqList[m].bIsYesCorrect));

                }
                cq.Close();
            }
            return true;
        }

        public void Close()
        {

        }
    }
}

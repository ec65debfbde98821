/*
 * One recorded polygraph sample, the sensor range of a polygraph model and one exam event.
 */
namespace USBPolygraph2
{
    public class swPolyGraphData
    {
        public int nPulse, nSkin, nBreath;
        /// <summary>Small alternating dither (the fourth constructor argument) added to the drawn skin and breath traces.</summary>
        public int nNoiseSkin, nNoiseBreath;
        /// <summary>Active (unpaused) exam time of the sample, in ms.</summary>
        public double tActive;
        /// <summary>Stress boost in force when the sample was taken.</summary>
        public float movieBoost;
        public string sNote;

        public swPolyGraphData(int pulse, int skin, int breath, int noise, string note)
        {
            nPulse = pulse;
            nSkin = skin;
            nBreath = breath;
            nNoiseSkin = noise;
            nNoiseBreath = noise;
            sNote = note;
        }
    }

    public class swPolyGraphSensorRange
    {
        public int nPulseMin, nPulseMax;
        public int nSkinMin, nSkinMax;
        public int nBreathMin, nBreathMax;

        public swPolyGraphSensorRange(int pulseMin, int pulseMax, int skinMin, int skinMax, int breathMin, int breathMax)
        {
            nPulseMin = pulseMin; nPulseMax = pulseMax;
            nSkinMin = skinMin; nSkinMax = skinMax;
            nBreathMin = breathMin; nBreathMax = breathMax;
        }
    }

    public class swExamEvent
    {
        public swExamEventType type;
        /// <summary>Sample index the event is anchored to.</summary>
        public int nDataIndex;
        /// <summary>Exam question the event belongs to, or -1.</summary>
        public int nQuestionIndex;

        public swExamEvent(swExamEventType type, int dataIndex, int questionIndex)
        {
            this.type = type;
            nDataIndex = dataIndex;
            nQuestionIndex = questionIndex;
        }
    }
}

/*
 * Shows a small always-on-top window in the lower-left corner of the primary screen that steps
 * through eight tutorial pages, one at a time, in one of five languages. Lang turns the app's
 * language setting into a row index for the caption arrays and STEPS, falling back to English. Go
 * clamps the step, fills the labels and sets the button states, and the Back and Next handlers
 * only call Go or close the window. ShowTutorial keeps one instance alive and creates a new one
 * after it is closed. Keys pressed while this window has focus are offered first to an open
 * PolygraphForm.
 */
using System.Drawing;
using System.Windows.Forms;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    // Modest floating "Polygraph Tutorial" strip anchored in the screen's
    // lower-left corner, with Next/Back steps.
    public class TutorialForm : Form
    {
        /// <summary>
        /// Closing a non-modal form disposes it, which ShowTutorial checks before reusing this one.
        /// </summary>
        private static TutorialForm inst;

        // Localised per the user's language setting (Form1.localized.mLanguage) -
        // one entry per language, same order in every array.
        // 0=en, 1=fr, 2=de, 3=es, 4=it.
        private static readonly string[] TITLE = { "Polygraph Tutorial", "Tutoriel du polygraphe", "Polygraph-Anleitung", "Tutorial del polígrafo", "Tutorial del poligrafo" };
        /// <summary>
        /// Every caption array needs five entries in the same language order as STEPS, because Lang
        /// checks its index only against STEPS.Length.
        /// </summary>
        private static readonly string[] BACK = { "Back", "Retour", "Zurück", "Atrás", "Indietro" };
        private static readonly string[] NEXT = { "Next", "Suivant", "Weiter", "Siguiente", "Avanti" };
        private static readonly string[] FINISH = { "Finish", "Terminer", "Fertig", "Finalizar", "Fine" };
        /// <summary>
        /// {0} is the current step and {1} the step count, both counted from 1.
        /// </summary>
        private static readonly string[] STEPF = { "Step {0} of {1}", "Étape {0} sur {1}", "Schritt {0} von {1}", "Paso {0} de {1}", "Passo {0} di {1}" };

        /// <summary>
        /// Reads the language setting as an int; values outside 0–4, or any exception while reading
        /// it, give 0 (English).
        /// </summary>
        private static int Lang()
        {
            // STEPS is declared below the caption arrays, but all static initializers finish
            // before the first constructor runs, so it is filled by the time Lang reads it.
            try { int l = (int)Form1.localized.mLanguage; if (l >= 0 && l < STEPS.Length) return l; } catch { }
            return 0;
        }

        private Label lblTitle, lblBody, lblStep;
        private Button btnBack, btnNext;
        /// <summary>
        /// Zero-based index of the page on screen; only Go changes it.
        /// </summary>
        private int step;

        public static void ShowTutorial(IWin32Window owner)
        {
            if (inst == null || inst.IsDisposed) inst = new TutorialForm();
            // Show followed by BringToFront raises the existing window on a second call instead of
            // opening another.
            inst.Show();
            inst.BringToFront();
        }

        public TutorialForm()
        {
            // Read once here for the caption and the Back label; Go reads it again on every step,
            // so a later language change reaches the step text and Next/Finish but not these.
            int L = Lang();
            Text = TITLE[L];
            // A fixed tool window can't be resized, so the fixed control positions below stay
            // inside the 448 × 252 client area.
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(448, 252);
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(20, 22, 26);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.75F);

            var wa = Screen.PrimaryScreen.WorkingArea;
            // Sits 24 px in from the left and bottom of the primary screen's working area, above
            // the taskbar there; the height used is ClientSize, which leaves out the title bar, so
            // the outer frame comes a little closer than 24 px to the bottom.
            Location = new Point(wa.Left + 24, wa.Bottom - ClientSize.Height - 24);

            // The window caption shows TITLE, while this label shows each step's own title, which
            // Go sets.
            lblTitle = new Label { Location = new Point(18, 14), Size = new Size(412, 24), ForeColor = Color.FromArgb(58, 208, 255), Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
            // Body text wraps inside a fixed 412 × 138 px area.
            lblBody = new Label { Location = new Point(18, 46), Size = new Size(412, 138), ForeColor = Color.White };
            lblStep = new Label { Location = new Point(18, 222), Size = new Size(150, 20), ForeColor = Color.Silver };
            btnBack = new Button { Text = BACK[L], Location = new Point(256, 214), Size = new Size(84, 30) };
            btnNext = new Button { Text = NEXT[L], Location = new Point(346, 214), Size = new Size(84, 30) };

            // Go clamps at 0, and Back is disabled on the first step anyway.
            btnBack.Click += delegate { Go(step - 1); };
            btnNext.Click += delegate
            {
                // The last index comes from the current language's table; with eight rows it is 7,
                // so from step 0 the eighth click, on Finish, closes the window instead of
                // advancing.
                int last = STEPS[Lang()].GetLength(0) - 1;
                if (step >= last) { Close(); return; }
                Go(step + 1);
            };

            Controls.Add(lblTitle);
            Controls.Add(lblBody);
            Controls.Add(lblStep);
            Controls.Add(btnBack);
            Controls.Add(btnNext);

            // Runs after every label and button exists, because Go writes to all of them.
            Go(0);
        }

        // This floating form holds focus over the polygraph window, so forward
        // hotkeys on to the first open polygraph form.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only the first PolygraphForm that isn't disposed gets the key; the loop stops there
            // whether or not it handled it.
            foreach (Form f in Application.OpenForms)
            {
                var pg = f as PolygraphForm;
                if (pg == null || pg.IsDisposed) continue;
                if (pg.HandleExamKey(keyData)) return true;
                break;
            }
            // Keys the polygraph form didn't take get the form's normal command-key handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Clamps s to 0..last, so Go(-1) shows step 0 and Go(9) on an eight-row table shows step
        /// 7.
        /// </summary>
        private void Go(int s)
        {
            int L = Lang();
            // GetLength(0) is the row count; column 0 of each row is the title and column 1 the
            // body.
            int last = STEPS[L].GetLength(0) - 1;
            if (s < 0) s = 0;
            if (s > last) s = last;
            step = s;
            lblTitle.Text = STEPS[L][step, 0];
            lblBody.Text = STEPS[L][step, 1];
            // Step index 2 of eight rows in English reads "Step 3 of 8".
            lblStep.Text = string.Format(STEPF[L], step + 1, last + 1);
            btnBack.Enabled = step > 0;
            // On the last step Next reads Finish, which matches the click handler closing the
            // window there.
            btnNext.Text = (step >= last) ? FINISH[L] : NEXT[L];
        }

        // One table of steps per language: each row is { title, body }.
        private static readonly string[][,] STEPS = new string[5][,]
        {
            new[,] {
                { "Welcome to the Polygraph", "This is the live exam screen. The three traces are PULSE, RESPIRATION and SWEAT (electrodermal activity), moving in real time with the subject.\n\nYou are in DEMO MODE, so you can practice with no hardware attached." },
                { "Raise the stress  -  UP arrow", "Hold the UP arrow key to push the subject's stress up: the lines climb and the heart-monitor beep speeds up.\n\nTry it now - press and hold UP for a couple of seconds, then let go." },
                { "Calm them down  -  DOWN arrow", "Hold the DOWN arrow key to bring the readings back down and slow the beep.\n\nTry holding DOWN now." },
                { "Buzzer", "Click the BUZZER button to sound a buzzer and mark that moment on the chart - used to rattle the subject.\n\nTry clicking BUZZER." },
                { "Body language", "Click BODY LANGUAGE to flag a moment the subject looked nervous or shifted. It is marked on the chart for the report.\n\nTry it." },
                { "Pause", "Press SPACE (or the Pause button) to freeze the recording, and again to resume.\n\nTry pausing and resuming." },
                { "Pulse sound", "The beeping follows the heart rate. You can mute it any time from Polygraph > Mute Pulse Sound." },
                { "You're ready", "That's the tour. Close this window to keep practicing in demo mode, or End the session when you are done.\n\nWith the real USB Polygraph plugged in, you run a normal exam exactly the same way." }
            },
            new[,] {
                { "Bienvenue sur le polygraphe", "Voici l'écran d'examen en direct. Les trois courbes sont le POULS, la RESPIRATION et la SUEUR (activité électrodermale), qui évoluent en temps réel avec le sujet.\n\nVous êtes en MODE DÉMO : vous pouvez vous entraîner sans matériel connecté." },
                { "Augmenter le stress  -  flèche HAUT", "Maintenez la flèche HAUT pour augmenter le stress du sujet : les courbes montent et le bip du moniteur cardiaque s'accélère.\n\nEssayez maintenant : maintenez la flèche HAUT quelques secondes, puis relâchez." },
                { "Les calmer  -  flèche BAS", "Maintenez la flèche BAS pour faire redescendre les mesures et ralentir le bip.\n\nEssayez de maintenir la flèche BAS maintenant." },
                { "Buzzer", "Cliquez sur le bouton BUZZER pour faire retentir un buzzer et marquer ce moment sur le tracé - utilisé pour déstabiliser le sujet.\n\nEssayez de cliquer sur BUZZER." },
                { "Langage corporel", "Cliquez sur LANGAGE CORPOREL pour signaler un moment où le sujet a paru nerveux ou a bougé. C'est marqué sur le tracé pour le rapport.\n\nEssayez." },
                { "Pause", "Appuyez sur ESPACE (ou le bouton Pause) pour figer l'enregistrement, puis à nouveau pour reprendre.\n\nEssayez de mettre en pause et de reprendre." },
                { "Son du pouls", "Le bip suit le rythme cardiaque. Vous pouvez le couper à tout moment via Polygraphe > Couper le son du pouls." },
                { "Vous êtes prêt", "C'est la fin de la visite. Fermez cette fenêtre pour continuer à vous entraîner en mode démo, ou terminez la séance quand vous avez fini.\n\nAvec le véritable USB Polygraph branché, vous menez un examen normal exactement de la même façon." }
            },
            new[,] {
                { "Willkommen beim Polygraph", "Dies ist der Live-Prüfungsbildschirm. Die drei Kurven sind PULS, ATMUNG und SCHWEISS (elektrodermale Aktivität) und bewegen sich in Echtzeit mit der Testperson.\n\nSie befinden sich im DEMOMODUS und können ohne angeschlossene Hardware üben." },
                { "Stress erhöhen  -  Pfeil NACH OBEN", "Halten Sie die Pfeiltaste NACH OBEN gedrückt, um den Stress der Testperson zu erhöhen: Die Linien steigen und der Piepton des Herzmonitors wird schneller.\n\nProbieren Sie es jetzt - halten Sie NACH OBEN ein paar Sekunden gedrückt und lassen Sie dann los." },
                { "Beruhigen  -  Pfeil NACH UNTEN", "Halten Sie die Pfeiltaste NACH UNTEN gedrückt, um die Messwerte wieder zu senken und den Piepton zu verlangsamen.\n\nHalten Sie jetzt NACH UNTEN gedrückt." },
                { "Summer", "Klicken Sie auf die Schaltfläche SUMMER, um einen Summton auszulösen und diesen Moment im Diagramm zu markieren - um die Testperson zu verunsichern.\n\nKlicken Sie zum Üben auf SUMMER." },
                { "Körpersprache", "Klicken Sie auf KÖRPERSPRACHE, um einen Moment zu markieren, in dem die Testperson nervös wirkte oder sich bewegte. Es wird für den Bericht im Diagramm markiert.\n\nProbieren Sie es aus." },
                { "Pause", "Drücken Sie die LEERTASTE (oder die Pause-Schaltfläche), um die Aufzeichnung anzuhalten, und erneut, um fortzufahren.\n\nProbieren Sie Anhalten und Fortsetzen." },
                { "Pulston", "Der Piepton folgt der Herzfrequenz. Sie können ihn jederzeit über Polygraph > Pulston stummschalten ausschalten." },
                { "Sie sind bereit", "Das war die Einführung. Schließen Sie dieses Fenster, um im Demomodus weiter zu üben, oder beenden Sie die Sitzung, wenn Sie fertig sind.\n\nMit dem angeschlossenen echten USB Polygraph führen Sie eine normale Prüfung genau auf dieselbe Weise durch." }
            },
            new[,] {
                { "Bienvenido al polígrafo", "Esta es la pantalla de examen en vivo. Las tres líneas son PULSO, RESPIRACIÓN y SUDOR (actividad electrodérmica), que se mueven en tiempo real con el sujeto.\n\nEstá en MODO DEMO, así que puede practicar sin hardware conectado." },
                { "Aumentar el estrés  -  flecha ARRIBA", "Mantenga pulsada la flecha ARRIBA para aumentar el estrés del sujeto: las líneas suben y el pitido del monitor cardíaco se acelera.\n\nPruébelo ahora: mantenga pulsada ARRIBA un par de segundos y luego suéltela." },
                { "Calmarlos  -  flecha ABAJO", "Mantenga pulsada la flecha ABAJO para que las lecturas bajen y el pitido se ralentice.\n\nPruebe a mantener pulsada ABAJO ahora." },
                { "Zumbador", "Haga clic en el botón ZUMBADOR para hacer sonar un zumbador y marcar ese momento en el gráfico: se usa para desconcertar al sujeto.\n\nPruebe a hacer clic en ZUMBADOR." },
                { "Lenguaje corporal", "Haga clic en LENGUAJE CORPORAL para marcar un momento en que el sujeto se mostró nervioso o se movió. Se marca en el gráfico para el informe.\n\nPruébelo." },
                { "Pausa", "Pulse ESPACIO (o el botón Pausa) para congelar la grabación, y de nuevo para reanudar.\n\nPruebe a pausar y reanudar." },
                { "Sonido del pulso", "El pitido sigue la frecuencia cardíaca. Puede silenciarlo en cualquier momento en Polígrafo > Silenciar sonido del pulso." },
                { "Ya está listo", "Esto es el recorrido. Cierre esta ventana para seguir practicando en modo demo, o finalice la sesión cuando termine.\n\nCon el USB Polygraph real conectado, realiza un examen normal exactamente igual." }
            },
            new[,] {
                { "Benvenuto nel poligrafo", "Questa è la schermata dell'esame in tempo reale. Le tre tracce sono BATTITO, RESPIRAZIONE e SUDORE (attività elettrodermica) e si muovono in tempo reale con il soggetto.\n\nSei in MODALITÀ DEMO, quindi puoi esercitarti senza hardware collegato." },
                { "Aumentare lo stress  -  freccia SU", "Tieni premuto il tasto freccia SU per aumentare lo stress del soggetto: le linee salgono e il bip del monitor cardiaco accelera.\n\nProva ora: tieni premuto SU per un paio di secondi, poi rilascia." },
                { "Calmarli  -  freccia GIÙ", "Tieni premuto il tasto freccia GIÙ per far scendere le misurazioni e rallentare il bip.\n\nProva a tenere premuto GIÙ ora." },
                { "Cicalino", "Fai clic sul pulsante CICALINO per far suonare un cicalino e segnare quel momento sul grafico - usato per innervosire il soggetto.\n\nProva a fare clic su CICALINO." },
                { "Linguaggio del corpo", "Fai clic su LINGUAGGIO DEL CORPO per segnalare un momento in cui il soggetto è apparso nervoso o si è mosso. Viene segnato sul grafico per il referto.\n\nProva." },
                { "Pausa", "Premi SPAZIO (o il pulsante Pausa) per bloccare la registrazione e di nuovo per riprendere.\n\nProva a mettere in pausa e riprendere." },
                { "Suono del battito", "Il bip segue la frequenza cardiaca. Puoi disattivarlo in qualsiasi momento da Poligrafo > Disattiva suono del battito." },
                { "Sei pronto", "Questo è il tour. Chiudi questa finestra per continuare a esercitarti in modalità demo, oppure termina la sessione quando hai finito.\n\nCon il vero USB Polygraph collegato, esegui un esame normale esattamente allo stesso modo." }
            }
        };
    }
}

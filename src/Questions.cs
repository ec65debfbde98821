/*
 * A wizard screen where the examiner builds the exam's question list, each question tagged
 * irrelevant, control or relevant. The constructor lays out the controls, applies the localized
 * text and fills the exam list box from the shared Form1.gameInfo.questionList, first seeding a
 * default set if that list is empty. The list box is the working copy: each add, edit, remove,
 * reorder, load and navigation copies it back into the shared list through updateQuestionList.
 * Save and load use a plain text format with one question per line, prefixed by an [I], [C] or [R]
 * tag. Next is refused until at least one relevant question exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace USBPolygraph2
{
	public class Questions : Form
	{
		private ComboBox cbCategory;
		private Button butLoad;
		private Button butSave;

		/// <summary>
		/// Three filter entries; Save appends .pgq when the user types no extension.
		/// </summary>
		private const string QuestionFileFilter =
			"USB Polygraph questions (*.pgq)|*.pgq|Text files (*.txt)|*.txt|All files (*.*)|*.*";

		/// <summary>
		/// Used only to set the question box's grey hint text; a wParam of 1 keeps the hint visible
		/// while the box has focus.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
		const int EM_SETCUEBANNER = 0x1501;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox tbQ;
		private System.Windows.Forms.ListBox lbSuggested;
		private System.Windows.Forms.ListBox lbExam;
		private System.Windows.Forms.Button butAdd;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button butMoveUp;
		private System.Windows.Forms.Button butMoveDown;
		private System.Windows.Forms.Button butDelete;
		private System.Windows.Forms.Button butHelp;
		private System.Windows.Forms.Button butBack;
		private System.Windows.Forms.Button butNext;

		public Questions()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Questions_FormClosed sets this back to true.
			Form1.bPolygraphFormClosed = false; //reset questions flag 
			// Must run before setUILanguage, because it creates cbCategory, butLoad and butSave,
			// which setUILanguage only fills when they are not null.
			buildQuestionList();

			setUILanguage();
			// Runs after the category combo exists, so the list and its colors draw against a
			// ready UI.
			loadQuestions();

			USBPolygraph2.UI.WizardSkin.Apply(this, 1);
			// More air between category lines and a closed-up combo box.
			lbExam.ItemHeight = (int)System.Math.Ceiling(lbExam.Font.Height * 1.55);
			cbCategory.FlatStyle = FlatStyle.Flat;
		}

		private void buildQuestionList()
		{
			// Question editor: suggested questions are hidden; the examiner
			// picks a category, types the question and the exam list is color coded.
			SuspendLayout();
			// Fixed pixel layout that replaces the designer positions; the suggested list and its
			// two labels are hidden.
			ClientSize = new Size(640, 360);

			lbSuggested.Visible = false;
			label2.Visible = false;
			label3.Visible = false;

			label1.AutoSize = true;
			label1.Location = new Point(20, 12);

			lbExam.Location = new Point(20, 38);
			lbExam.Size = new Size(500, 232);
			lbExam.IntegralHeight = false;
			// With OwnerDrawFixed every row is painted by lbExam_DrawItem at the single
			// ItemHeight.
			lbExam.DrawMode = DrawMode.OwnerDrawFixed;
			lbExam.DrawItem += new DrawItemEventHandler(lbExam_DrawItem);
			// The Delete key takes the same path as the Remove button.
			lbExam.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) { butDelete_Click(s, e); e.Handled = true; } };
			lbExam.DoubleClick += new EventHandler(lbExam_DoubleClick);

			butMoveUp.Location = new Point(530, 38);
			butMoveUp.Size = new Size(90, 26);
			butMoveDown.Location = new Point(530, 70);
			butMoveDown.Size = new Size(90, 26);
			butDelete.Location = new Point(530, 102);
			butDelete.Size = new Size(90, 26);
			// Save / Load the whole exam (.pgq text file), placed below Delete.
			butLoad = new Button { Name = "butLoad", Location = new Point(530, 212), Size = new Size(90, 26), Font = butDelete.Font, UseVisualStyleBackColor = true };
			butSave = new Button { Name = "butSave", Location = new Point(530, 244), Size = new Size(90, 26), Font = butDelete.Font, UseVisualStyleBackColor = true };
			butLoad.Click += new EventHandler(butLoad_Click);
			butSave.Click += new EventHandler(butSave_Click);
			Controls.Add(butLoad);
			Controls.Add(butSave);

			tbQ.Location = new Point(20, 284);
			tbQ.Size = new Size(330, 23);
			tbQ.KeyDown += new KeyEventHandler(tbQ_KeyDown);

			// Created in code, so it has no items until setUILanguage fills them.
			cbCategory = new ComboBox();
			cbCategory.DropDownStyle = ComboBoxStyle.DropDownList;
			cbCategory.Location = new Point(356, 283);
			cbCategory.Size = new Size(104, 23);
			Controls.Add(cbCategory);

			butAdd.Location = new Point(466, 282);
			butAdd.Size = new Size(54, 26);

			butHelp.Location = new Point(20, 324);
			butBack.Location = new Point(436, 324);
			butBack.Size = new Size(84, 26);
			butNext.Location = new Point(530, 324);
			butNext.Size = new Size(90, 26);

			ResumeLayout(false);
		}

		public void setUILanguage()
		{
			int lg = (int)Form1.localized.mLanguage;
			Text = Form1.localized.Questions_Array[lg];
			butBack.Text = Form1.localized.Back_Array[lg];
			butNext.Text = Form1.localized.Next_Array[lg];
			butHelp.Text = Form1.localized.Help_Array[lg];
			butAdd.Text = Form1.localized.Add_Array[lg];
			label1.Text = UI.UiText.T("Q_LEGEND");
			butMoveUp.Text = Form1.localized.MoveUp_Array[lg];
			butMoveDown.Text = Form1.localized.MoveDown_Array[lg];
			butDelete.Text = UI.UiText.T("Q_REMOVE");
			if (butLoad != null) {butLoad.Text = UI.UiText.T("Q_LOAD");}
			if (butSave != null) {butSave.Text = UI.UiText.T("Q_SAVE");}

			if (cbCategory != null)
			{
				// Keeps the chosen category when the language is reapplied; on the first call
				// nothing is selected yet, so it falls to 2, Relevant.
				var idx = cbCategory.SelectedIndex < 0 ? 2 : cbCategory.SelectedIndex;
				cbCategory.Items.Clear();
				// The item order must stay irrelevant, control, relevant: butAdd casts
				// SelectedIndex straight to QuestionCategory and lbExam_DoubleClick casts the
				// category back to an index.
				cbCategory.Items.Add(UI.UiText.T("Q_IRRELEVANT"));
				cbCategory.Items.Add(UI.UiText.T("Q_CONTROL"));
				cbCategory.Items.Add(UI.UiText.T("Q_RELEVANT"));
				cbCategory.SelectedIndex = idx;
			}
			// The cue banner needs a window handle; if there is none yet, the call waits for
			// HandleCreated.
			if (tbQ.IsHandleCreated) {setPlaceholder();} else {tbQ.HandleCreated += (a, b) => { setPlaceholder(); };}
			lbExam.Invalidate();
		}

		private void setPlaceholder()
		{
			try {SendMessage(tbQ.Handle, EM_SETCUEBANNER, (IntPtr)1, UI.UiText.T("Q_PLACEHOLDER"));}
			catch (Exception ex) {Pelrerio.Libs.swLog.Error("Questions.setPlaceholder", ex);}
		}

		private void loadQuestions()
		{
			// Defaults are only seeded into an empty list, so coming back from a later step keeps
			// the examiner's questions.
			if (Form1.gameInfo.questionList.Count == 0)
			{
				foreach (EQuestions q in defaultSet()) {Form1.gameInfo.questionList.Add(q);}
			}
			lbExam.Items.Clear();
			for (int i = 0; i < Form1.gameInfo.questionList.Count; i++) {lbExam.Items.Add(Form1.gameInfo.questionList[i]);}
		}

		// Default exam: an irrelevant question about the examinee, an
		// irrelevant question anybody must give a truthful deny to, two
		// control questions and the relevant questions about the case.
		private static List<EQuestions> defaultSet()
		{
			int lang = (int)Form1.localized.mLanguage;
			var qs = new List<EQuestions>();
			// Only the first word of the subject is used, so "Alex Example" becomes "Alex"; a name
			// that starts with a space is kept whole, and an empty name skips this question.
			string name = Form1.gameInfo.sSubject ?? "";
			int space = name.IndexOf(' ');
			if (space > 0) {name = name.Substring(0, space);}
			if (name.Length > 0)
			{
				qs.Add(new EQuestions(string.Format(UI.UiText.T("Q_DEF_IRR1"), name), QuestionCategory.Irrelevant));
			}
			string[] cultures = { "en-US", "fr-FR", "de-DE", "es-ES", "it-IT" };
			string month;
			// The language index is clamped to 0..4, so an index of 7 uses the fifth culture; if
			// the culture cannot be built, the month name comes from the current culture.
			try {month = new System.Globalization.CultureInfo(cultures[Math.Max(0, Math.Min(4, lang))]).DateTimeFormat.GetMonthName(DateTime.Now.Month);}
			catch {month = DateTime.Now.ToString("MMMM");}
			qs.Add(new EQuestions(string.Format(UI.UiText.T("Q_DEF_IRR2"), month), QuestionCategory.Irrelevant));

			string[,] bias = Form1.localized.BiasQuestions_Array;
			// Only candidate indices that exist in the bias table's second dimension are kept.
			int qcount = bias.GetLength(1);
			var control = new List<int>();
			foreach (int i in new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 14, 15 })
			{
				if (i < qcount) {control.Add(i);}
			}
			if (control.Count > 0)
			{
				// The first pick is removed from the candidates, so the second control question
				// always differs from it; with a single candidate only one control question is
				// added.
				int first = control[Form1.rand.Next(0, control.Count)];
				control.Remove(first);
				qs.Add(new EQuestions(bias[lang, first], QuestionCategory.Control));
				if (control.Count > 0) {qs.Add(new EQuestions(bias[lang, control[Form1.rand.Next(0, control.Count)]], QuestionCategory.Control));}
			}

			// Both relevant questions are always added, so the default set passes the check in
			// butNext_Click.
			qs.Add(new EQuestions(UI.UiText.T("Q_DEF_REL1"), QuestionCategory.Relevant));
			qs.Add(new EQuestions(UI.UiText.T("Q_DEF_REL2"), QuestionCategory.Relevant));
			return qs;
		}

		private void updateQuestionList()
		{
			// Rebuilds the shared list from the list box in display order; the list box entries
			// are the same objects.
			Form1.gameInfo.questionList.Clear();
			for (int i = 0; i < lbExam.Items.Count; i++) {Form1.gameInfo.questionList.Add((EQuestions)lbExam.Items[i]);}
		}

		private bool hasRelevant()
		{
			for (int i = 0; i < lbExam.Items.Count; i++)
			{
				if (((EQuestions)lbExam.Items[i]).category == QuestionCategory.Relevant) {return true;}
			}
			return false;
		}

		/// <summary>
		/// Irrelevant, and any value not listed, falls back to the dim text color.
		/// </summary>
		private static Color categoryColor(QuestionCategory c)
		{
			switch (c)
			{
				case QuestionCategory.Control: return UI.SpyTheme.ToColor(UI.SpyTheme.Sweat);
				case QuestionCategory.Relevant: return UI.SpyTheme.ToColor(UI.SpyTheme.Lie);
				default: return UI.SpyTheme.WTextDim;
			}
		}

		private static string categoryTag(QuestionCategory c)
		{
			switch (c)
			{
				case QuestionCategory.Relevant: return "[R]";
				case QuestionCategory.Control: return "[C]";
				default: return "[I]";
			}
		}

		private void lbExam_DrawItem(object sender, DrawItemEventArgs e)
		{
			if (e.Index < 0 || e.Index >= lbExam.Items.Count) {return;}
			EQuestions q = (EQuestions)lbExam.Items[e.Index];
			bool selected = (e.State & DrawItemState.Selected) != 0;
			// Selected rows use the cyan highlight, even rows the input color and odd rows a fixed
			// darker shade.
			using (var brush = new SolidBrush(selected ? UI.SpyTheme.WCyanDark : (e.Index % 2 == 0 ? UI.SpyTheme.WInput : Color.FromArgb(8, 16, 27))))
			{
				e.Graphics.FillRectangle(brush, e.Bounds);
			}
			// Width and height are cut by one so the outline stays inside the row bounds.
			if (selected) {using (var pen = new Pen(UI.SpyTheme.WCyan)) {e.Graphics.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);}}
			Color color = categoryColor(q.category);
			// The padding is 30% of the row height; for a 24-pixel row, pad = 7 and the tag starts
			// 7 pixels in, with a width of 2.4 font heights.
			int pad = (int)(e.Bounds.Height * 0.30);
			Rectangle tagRect = new Rectangle(e.Bounds.X + pad, e.Bounds.Y, (int)(lbExam.Font.Height * 2.4), e.Bounds.Height);
			using (var tagFont = new Font("Consolas", lbExam.Font.SizeInPoints, FontStyle.Bold, GraphicsUnit.Point))
			{
				TextRenderer.DrawText(e.Graphics, categoryTag(q.category), tagFont, tagRect, color,
					TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
			}
			// Text starts half a pad after the tag and stops a full pad short of the right edge;
			// long questions end in an ellipsis.
			Rectangle textRect = new Rectangle(tagRect.Right + pad / 2, e.Bounds.Y, e.Bounds.Right - tagRect.Right - pad, e.Bounds.Height);
			Color txt = q.category == QuestionCategory.Irrelevant ? UI.SpyTheme.WTextDim : UI.SpyTheme.WText;
			TextRenderer.DrawText(e.Graphics, q.sQuestion, lbExam.Font, textRect, txt,
				TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
		}

		private void butNext_Click(object sender, EventArgs e)
		{
			// The list is copied to the shared state before the check, so edits survive even when
			// moving on is refused.
			updateQuestionList();
			if (!hasRelevant())
			{
				MessageBox.Show(UI.UiText.T("Q_NEED_RELEVANT"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				// Index 2 is Relevant, matching the combo item order.
				cbCategory.SelectedIndex = 2;	// switch to relevant and let them type
				tbQ.Focus();
				return;
			}
			UI.WizardSkin.Navigate(this, new ExamPrep());
		}

		private void butBack_Click(object sender, EventArgs e)
		{
			updateQuestionList();
			UI.WizardSkin.Navigate(this, new CaseInfo());
		}

		private void butHelp_Click(object sender, EventArgs e)
		{
			Form1.LaunchWebSitePage("help.aspx#questions");
		}

		private void Questions_FormClosed(object sender, FormClosedEventArgs e)
		{
			Form1.bPolygraphFormClosed = true;
		}

		private void lbSuggested_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		private void tbQ_KeyDown(object sender, KeyEventArgs e)
		{
			// SuppressKeyPress keeps the Return key from reaching the text box after the question
			// has been added.
			if (e.KeyCode == Keys.Return) {butAdd_Click(sender, e); e.Handled = true; e.SuppressKeyPress = true;}
		}

		private void butAdd_Click(object sender, EventArgs e)
		{
			string text = tbQ.Text.Trim();
			if (text.Length == 0) {return;}
			// Math.Max turns an unselected combo (-1) into index 0, Irrelevant.
			var category = (QuestionCategory)Math.Max(0, cbCategory.SelectedIndex);
			lbExam.Items.Add(new EQuestions(text, category));
			lbExam.SelectedIndex = lbExam.Items.Count - 1;
			tbQ.Text = "";
			tbQ.Focus();
			updateQuestionList();
		}

		private void lbExam_DoubleClick(object sender, EventArgs e)
		{
			// Editing takes the question out of the list and puts its text and category back into
			// the inputs; pressing Add appends it at the end, so its old position is not kept.
			int index = lbExam.SelectedIndex;
			if (index < 0) {return;}
			EQuestions q = (EQuestions)lbExam.Items[index];
			tbQ.Text = q.sQuestion;
			cbCategory.SelectedIndex = (int)q.category;
			lbExam.Items.RemoveAt(index);
			updateQuestionList();
			tbQ.Focus();
			tbQ.SelectAll();
		}

		private void butDelete_Click(object sender, EventArgs e)
		{
			int index = lbExam.SelectedIndex;
			if (index != -1)
			{
				lbExam.Items.RemoveAt(index);
				// The selection stays at the same position, or moves to the new last row; removing
				// index 4 of 5 selects index 3.
				if (lbExam.Items.Count > 0) {lbExam.SelectedIndex = Math.Min(index, lbExam.Items.Count - 1);}
				updateQuestionList();
			}
		}

		private void butMoveUp_Click(object sender, EventArgs e)
		{
			int index = lbExam.SelectedIndex;
			if (index > 0)
			{
				object o = lbExam.Items[index];
				lbExam.Items.RemoveAt(index);
				// Removing and reinserting one slot earlier swaps the item with its upper
				// neighbor.
				lbExam.Items.Insert(index - 1, o);
				lbExam.SelectedIndex = index - 1;
				updateQuestionList();
			}
		}

		private void butMoveDown_Click(object sender, EventArgs e)
		{
			int index = lbExam.SelectedIndex;
			if ((index != -1) && (index < lbExam.Items.Count - 1))
			{
				object o = lbExam.Items[index];
				lbExam.Items.RemoveAt(index);
				lbExam.Items.Insert(index + 1, o);
				lbExam.SelectedIndex = index + 1;
				updateQuestionList();
			}
		}

		private static string questionFolder()
		{
			// A remembered folder is used only if it still exists; otherwise a subfolder of
			// Documents is created, and if that fails Documents itself is returned.
			string folder = Pelrerio.Libs.swSettings.Get("QuestionsFolder", "");
			if (folder.Length > 0 && Directory.Exists(folder)) {return folder;}
			try
			{
				folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "USB Polygraph Questions");
				Directory.CreateDirectory(folder);
				return folder;
			}
			catch {return Environment.GetFolderPath(Environment.SpecialFolder.Personal);}
		}

		private static void rememberFolder(string file)
		{
			// A failure to store the folder is ignored, so it never blocks a save or load.
			try {Pelrerio.Libs.swSettings.Set("QuestionsFolder", Path.GetDirectoryName(file));}
			catch {}
		}

		private static string safeFileName(string s)
		{
			if (string.IsNullOrEmpty(s)) {return "";}
			// Invalid file name characters become spaces, then the result is trimmed and cut to 60
			// characters, with a second trim after the cut.
			foreach (char c in Path.GetInvalidFileNameChars()) {s = s.Replace(c, ' ');}
			s = s.Trim();
			return s.Length <= 60 ? s : s.Substring(0, 60).Trim();
		}

		private void butSave_Click(object sender, EventArgs e)
		{
			// An empty exam is not saved.
			if (lbExam.Items.Count == 0) {return;}
			using (var dlg = new SaveFileDialog())
			{
				dlg.Title = UI.UiText.T("Q_SAVE");
				dlg.Filter = QuestionFileFilter;
				dlg.DefaultExt = "pgq";
				dlg.AddExtension = true;
				dlg.InitialDirectory = questionFolder();
				string name = safeFileName(Form1.gameInfo.sCase);
				dlg.FileName = name.Length > 0 ? name : "Questions";
				if (dlg.ShowDialog(this) != DialogResult.OK) {return;}
				try
				{
					var sb = new StringBuilder();
					sb.AppendLine("# USB Polygraph questions - [I] irrelevant, [C] control, [R] relevant");
					for (int i = 0; i < lbExam.Items.Count; i++)
					{
						EQuestions q = (EQuestions)lbExam.Items[i];
						// Line breaks inside a question become spaces, because loading reads one
						// question per line.
						sb.AppendLine(categoryTag(q.category) + " " + q.sQuestion.Replace("\r", " ").Replace("\n", " "));
					}
					// UTF8Encoding(true) writes a byte order mark at the start of the file.
					File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
					rememberFolder(dlg.FileName);
				}
				catch (Exception ex)
				{
					Pelrerio.Libs.swLog.Error("Questions.Save", ex);
					MessageBox.Show(this, UI.UiText.T("Q_FILE_ERROR") + "\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		private void butLoad_Click(object sender, EventArgs e)
		{
			using (var dlg = new OpenFileDialog())
			{
				dlg.Title = UI.UiText.T("Q_LOAD");
				dlg.Filter = QuestionFileFilter;
				dlg.InitialDirectory = questionFolder();
				if (dlg.ShowDialog(this) != DialogResult.OK) {return;}
				var loaded = new List<EQuestions>();
				try
				{
					foreach (string raw in File.ReadAllLines(dlg.FileName))
					{
						string line = raw.Trim();
						if (line.Length == 0 || line.StartsWith("#")) {continue;}
						// Untagged lines, [R] tags and unknown tag letters all load as Relevant;
						// "[c] text" loads as Control because the letter is upper-cased, and a tag
						// with no text after it is skipped.
						var category = QuestionCategory.Relevant;
						if (line.Length >= 3 && line[0] == '[' && line[2] == ']')
						{
							char c = char.ToUpperInvariant(line[1]);
							if (c == 'I') {category = QuestionCategory.Irrelevant;}
							else if (c == 'C') {category = QuestionCategory.Control;}
							line = line.Substring(3).Trim();
						}
						if (line.Length > 0) {loaded.Add(new EQuestions(line, category));}
					}
					rememberFolder(dlg.FileName);
				}
				catch (Exception ex)
				{
					Pelrerio.Libs.swLog.Error("Questions.Load", ex);
					MessageBox.Show(this, UI.UiText.T("Q_FILE_ERROR") + "\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				// Questions are collected before the list is touched, so a read error or an empty
				// file leaves the current exam unchanged.
				if (loaded.Count == 0)
				{
					MessageBox.Show(this, UI.UiText.T("Q_FILE_EMPTY"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}
				lbExam.BeginUpdate();
				lbExam.Items.Clear();
				foreach (EQuestions q in loaded) {lbExam.Items.Add(q);}
				lbExam.EndUpdate();
				// Safe to select index 0 here, because loaded holds at least one question.
				lbExam.SelectedIndex = 0;
				updateQuestionList();
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Only managed components are released when disposing; the base form then disposes its
			// controls.
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Designer generated code
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Questions));
			this.tbQ = new System.Windows.Forms.TextBox();
			this.lbSuggested = new System.Windows.Forms.ListBox();
			this.lbExam = new System.Windows.Forms.ListBox();
			this.butAdd = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.butMoveUp = new System.Windows.Forms.Button();
			this.butMoveDown = new System.Windows.Forms.Button();
			this.butDelete = new System.Windows.Forms.Button();
			this.butHelp = new System.Windows.Forms.Button();
			this.butBack = new System.Windows.Forms.Button();
			this.butNext = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// tbQ
			// 
			this.tbQ.Location = new System.Drawing.Point(22, 56);
			this.tbQ.Name = "tbQ";
			this.tbQ.Size = new System.Drawing.Size(367, 20);
			this.tbQ.TabIndex = 0;
			// 
			// lbSuggested
			// 
			this.lbSuggested.FormattingEnabled = true;
			this.lbSuggested.Location = new System.Drawing.Point(22, 123);
			this.lbSuggested.Name = "lbSuggested";
			this.lbSuggested.Size = new System.Drawing.Size(192, 173);
			this.lbSuggested.TabIndex = 1;
			this.lbSuggested.SelectedIndexChanged += new System.EventHandler(this.lbSuggested_SelectedIndexChanged);
			// 
			// lbExam
			// 
			this.lbExam.FormattingEnabled = true;
			this.lbExam.Location = new System.Drawing.Point(239, 123);
			this.lbExam.Name = "lbExam";
			this.lbExam.Size = new System.Drawing.Size(189, 173);
			this.lbExam.TabIndex = 2;
			// 
			// butAdd
			// 
			this.butAdd.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butAdd.Location = new System.Drawing.Point(395, 53);
			this.butAdd.Name = "butAdd";
			this.butAdd.Size = new System.Drawing.Size(75, 23);
			this.butAdd.TabIndex = 3;
			this.butAdd.Text = "Add";
			this.butAdd.UseVisualStyleBackColor = true;
			this.butAdd.Click += new System.EventHandler(this.butAdd_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new System.Drawing.Point(19, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(336, 15);
			this.label1.TabIndex = 4;
			this.label1.Text = "Enter YES or NO questions relevant to the case:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label2.Location = new System.Drawing.Point(19, 107);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(77, 15);
			this.label2.TabIndex = 5;
			this.label2.Text = "Suggested:";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label3.Location = new System.Drawing.Point(236, 107);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(112, 15);
			this.label3.TabIndex = 6;
			this.label3.Text = "Exam Questions:";
			// 
			// butMoveUp
			// 
			this.butMoveUp.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butMoveUp.Location = new System.Drawing.Point(434, 123);
			this.butMoveUp.Name = "butMoveUp";
			this.butMoveUp.Size = new System.Drawing.Size(75, 23);
			this.butMoveUp.TabIndex = 7;
			this.butMoveUp.Text = "Move Up";
			this.butMoveUp.UseVisualStyleBackColor = true;
			this.butMoveUp.Click += new System.EventHandler(this.butMoveUp_Click);
			// 
			// butMoveDown
			// 
			this.butMoveDown.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butMoveDown.Location = new System.Drawing.Point(434, 152);
			this.butMoveDown.Name = "butMoveDown";
			this.butMoveDown.Size = new System.Drawing.Size(91, 23);
			this.butMoveDown.TabIndex = 8;
			this.butMoveDown.Text = "Move Down";
			this.butMoveDown.UseVisualStyleBackColor = true;
			this.butMoveDown.Click += new System.EventHandler(this.butMoveDown_Click);
			// 
			// butDelete
			// 
			this.butDelete.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butDelete.Location = new System.Drawing.Point(434, 181);
			this.butDelete.Name = "butDelete";
			this.butDelete.Size = new System.Drawing.Size(75, 23);
			this.butDelete.TabIndex = 9;
			this.butDelete.Text = "Delete";
			this.butDelete.UseVisualStyleBackColor = true;
			this.butDelete.Click += new System.EventHandler(this.butDelete_Click);
			// 
			// butHelp
			// 
			this.butHelp.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butHelp.Location = new System.Drawing.Point(22, 309);
			this.butHelp.Name = "butHelp";
			this.butHelp.Size = new System.Drawing.Size(75, 23);
			this.butHelp.TabIndex = 10;
			this.butHelp.Text = "Help";
			this.butHelp.UseVisualStyleBackColor = true;
			this.butHelp.Click += new System.EventHandler(this.butHelp_Click);
			// 
			// butBack
			// 
			this.butBack.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butBack.Location = new System.Drawing.Point(284, 309);
			this.butBack.Name = "butBack";
			this.butBack.Size = new System.Drawing.Size(75, 23);
			this.butBack.TabIndex = 11;
			this.butBack.Text = "Back";
			this.butBack.UseVisualStyleBackColor = true;
			this.butBack.Click += new System.EventHandler(this.butBack_Click);
			// 
			// butNext
			// 
			this.butNext.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.butNext.Location = new System.Drawing.Point(365, 309);
			this.butNext.Name = "butNext";
			this.butNext.Size = new System.Drawing.Size(75, 23);
			this.butNext.TabIndex = 12;
			this.butNext.Text = "Next";
			this.butNext.UseVisualStyleBackColor = true;
			this.butNext.Click += new System.EventHandler(this.butNext_Click);
			// 
			// Questions
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(537, 344);
			this.Controls.Add(this.butNext);
			this.Controls.Add(this.butBack);
			this.Controls.Add(this.butHelp);
			this.Controls.Add(this.butDelete);
			this.Controls.Add(this.butMoveDown);
			this.Controls.Add(this.butMoveUp);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.butAdd);
			this.Controls.Add(this.lbExam);
			this.Controls.Add(this.lbSuggested);
			this.Controls.Add(this.tbQ);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.Name = "Questions";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Questions";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Questions_FormClosed);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}

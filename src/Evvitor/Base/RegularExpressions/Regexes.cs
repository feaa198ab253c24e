/*
 * Two regex matchers find HTML-style `data-pz-shape-id="…"` attributes. DataPzShapeIdRegex
 * requires exactly 36 characters between the quotes and captures the attribute name and the value.
 * DataPzShapeRegex accepts one or more characters and captures the value as "Guid". Each Regex
 * subclass sets its pattern, group layout and factory. The factory creates a runner whose
 * FindFirstChar skips ahead to a candidate literal and whose Go matches or unwinds from there.
 */
namespace Evvitor.Base.RegularExpressions
{
	using System;
	using System.Text.RegularExpressions;

	internal class DataPzShapeIdRegexRunner11 : RegexRunner
	{
		/// <summary>
		/// Class descriptor handed to RegexRunner.CharInClass for every value character.
		/// </summary>
		private const string HexClass = "\0\b\0-.0:AGag";
		private const string Literal = "data-pz-shape-id";

		/// <summary>
		/// Matches `literal="` + 36 class chars + `"` with no quantifiers, so any failed step
		/// simply unwinds every recorded frame.
		/// </summary>
		protected override void Go()
		{
			string text = this.runtext;
			int textend = this.runtextend;
			int pos = this.runtextpos;
			int[] runtrack = this.runtrack;
			int runtrackpos = this.runtrackpos;
			int[] runstack = this.runstack;
			int i = this.runstackpos;
			int scanned = 0;
			bool matched = false;

			this.CheckTimeout();
			// Bottom frame (op 0) saves the start position so a failed attempt restores it.
			runtrack[--runtrackpos] = pos;
			runtrack[--runtrackpos] = 0;
			this.CheckTimeout();
			runstack[--i] = pos;
			runtrack[--runtrackpos] = 1;
			this.CheckTimeout();
			runstack[--i] = pos;
			runtrack[--runtrackpos] = 1;
			this.CheckTimeout();
			if (16 <= textend - pos && string.CompareOrdinal(text, pos, Literal, 0, 16) == 0)
			{
				pos += 16;
				this.CheckTimeout();
				int start = runstack[i++];
				this.Capture(1, start, pos);
				runtrack[--runtrackpos] = start;
				runtrack[--runtrackpos] = 2;
				this.CheckTimeout();
				if (2 <= textend - pos && text[pos] == '=' && text[pos + 1] == '"')
				{
					pos += 2;
					this.CheckTimeout();
					runstack[--i] = pos;
					runtrack[--runtrackpos] = 1;
					this.CheckTimeout();
					// Claims the 36-char window first, then checks each char from its left end;
					// one miss fails the whole attempt.
					if (36 <= textend - pos)
					{
						pos += 36;
						bool allHex = true;
						for (int n = 36; n > 0; n--)
						{
							char c = text[pos - n];
							scanned++;
							// Timeout is polled every 2000 scanned chars instead of per char.
							if (scanned % 2000 == 0)
							{
								this.CheckTimeout();
							}
							if (!RegexRunner.CharInClass(c, HexClass))
							{
								allHex = false;
								break;
							}
						}
						if (allHex)
						{
							this.CheckTimeout();
							start = runstack[i++];
							this.Capture(2, start, pos);
							runtrack[--runtrackpos] = start;
							runtrack[--runtrackpos] = 2;
							this.CheckTimeout();
							if (pos < textend && text[pos++] == '"')
							{
								this.CheckTimeout();
								start = runstack[i++];
								this.Capture(0, start, pos);
								runtrack[--runtrackpos] = start;
								runtrack[--runtrackpos] = 2;
								matched = true;
							}
						}
					}
				}
			}
			// Unwind: op 1 drops a pushed start, op 2 restores a start and undoes its capture, op
			// 0 restores the start position and stops.
			if (!matched)
			{
				while (true)
				{
					this.runtrackpos = runtrackpos;
					this.runstackpos = i;
					// EnsureStorage may replace runtrack/runstack, so all locals are reloaded
					// afterwards.
					this.EnsureStorage();
					runtrackpos = this.runtrackpos;
					i = this.runstackpos;
					runtrack = this.runtrack;
					runstack = this.runstack;
					int op = runtrack[runtrackpos++];
					this.CheckTimeout();
					if (op == 1)
					{
						i++;
					}
					else if (op == 2)
					{
						runstack[--i] = runtrack[runtrackpos++];
						this.Uncapture();
					}
					else
					{
						pos = runtrack[runtrackpos++];
						break;
					}
				}
			}
			this.CheckTimeout();
			this.runtextpos = pos;
		}

		/// <summary>
		/// Tests the literal's last char 'd' at runtextpos+15 and skips by mismatch rules; e.g. a
		/// 't' there shifts 13, aligning the literal's 't' at index 2.
		/// </summary>
		protected override bool FindFirstChar()
		{
			string text = this.runtext;
			int textend = this.runtextend;
			int i = this.runtextpos + 15;
			while (i < textend)
			{
				char c = text[i];
				int shift;
				if (c != 'd')
				{
					shift = BadCharShift(c);
				}
				else if (text[i - 1] != 'i')
				{
					// The literal's only other 'd' is at index 0, so a 'd' not preceded by 'i' can
					// only start a match 15 places later.
					shift = 15;
				}
				else if (string.CompareOrdinal(text, i - 15, Literal, 0, 16) != 0)
				{
					shift = 1;
				}
				else
				{
					this.runtextpos = i - 15;
					return true;
				}
				i += shift;
			}
			this.runtextpos = this.runtextend;
			return false;
		}

		/// <summary>
		/// Shift = 15 minus the char's last index before the final 'd': 'a' last appears at 10,
		/// giving 5; absent chars skip all 16.
		/// </summary>
		private static int BadCharShift(char c)
		{
			switch (c)
			{
				case '-':
					return 2;
				case 'a':
					return 5;
				case 'e':
					return 3;
				case 'h':
					return 6;
				case 'i':
					return 1;
				case 'p':
					return 4;
				case 's':
					return 7;
				case 't':
					return 13;
				case 'z':
					return 9;
				default:
					return 16;
			}
		}

		protected override void InitTrackCount()
		{
			// Track-count figure the base class uses when sizing the backtracking storage.
			this.runtrackcount = 7;
		}
	}
	internal class DataPzShapeIdRegexFactory11 : RegexRunnerFactory
	{
		protected override RegexRunner CreateInstance()
		{
			return new DataPzShapeIdRegexRunner11();
		}
	}
	public class DataPzShapeIdRegex : Regex
	{
		public DataPzShapeIdRegex()
		{
			this.pattern = "(data-pz-shape-id)=\"([0-9a-fA-F\\-]{36})\"";
			base.roptions = RegexOptions.None;
			// Minus one millisecond, i.e. Regex.InfiniteMatchTimeout: no time limit.
			this.internalMatchTimeout = TimeSpan.FromTicks(-10000L);
			this.factory = new DataPzShapeIdRegexFactory11();
			this.capsize = 3;
			this.InitializeReferences();
		}
		public DataPzShapeIdRegex(TimeSpan matchTimeout) : this()
		{
			// An invalid timeout throws before the field is replaced.
			Regex.ValidateMatchTimeout(matchTimeout);
			this.internalMatchTimeout = matchTimeout;
		}
	}
	internal class DataPzShapeRegexRunner12 : RegexRunner
	{
		private const string HexClass = "\0\b\0-.0:AGag";
		private const string Literal = "data-pz-shape-id=\"";

		/// <summary>
		/// Matches the 18-char literal, then one class char, then greedily more, then `"`. Op 2
		/// frames let the run give back one char at a time.
		/// </summary>
		protected override void Go()
		{
			string text = this.runtext;
			int textend = this.runtextend;
			int pos = this.runtextpos;
			int[] runtrack = this.runtrack;
			int runtrackpos = this.runtrackpos;
			int[] runstack = this.runstack;
			int i = this.runstackpos;
			int scanned = 0;
			bool resumeAtCapture = false;

			this.CheckTimeout();
			runtrack[--runtrackpos] = pos;
			runtrack[--runtrackpos] = 0;
			this.CheckTimeout();
			runstack[--i] = pos;
			runtrack[--runtrackpos] = 1;
			this.CheckTimeout();
			if (18 <= textend - pos && string.CompareOrdinal(text, pos, Literal, 0, 18) == 0)
			{
				pos += 18;
				this.CheckTimeout();
				runstack[--i] = pos;
				runtrack[--runtrackpos] = 1;
				this.CheckTimeout();
				if (1 <= textend - pos)
				{
					pos++;
					char first = text[pos - 1];
					scanned++;
					if (scanned % 2000 == 0)
					{
						this.CheckTimeout();
					}
					// The first value char is mandatory, so it is never given back.
					if (RegexRunner.CharInClass(first, HexClass))
					{
						this.CheckTimeout();
						// Counts down from available+1, so available-remaining is the number of
						// extra chars taken; e.g. available 5, stop at the third char gives 2.
						int available = textend - pos;
						int remaining = available + 1;
						while (--remaining > 0)
						{
							char c = text[pos++];
							scanned++;
							if (scanned % 2000 == 0)
							{
								this.CheckTimeout();
							}
							if (!RegexRunner.CharInClass(c, HexClass))
							{
								pos--;
								break;
							}
						}
						// One frame remembers the position one char back plus how many more chars
						// can still be released.
						if (available > remaining)
						{
							runtrack[--runtrackpos] = available - remaining - 1;
							runtrack[--runtrackpos] = pos - 1;
							runtrack[--runtrackpos] = 2;
						}
						resumeAtCapture = true;
					}
				}
			}
			// Captures and the closing quote run on first entry and again after each op-2
			// give-back; any other failure pops frames (op 3 undoes a capture, op 0 ends).
			while (true)
			{
				if (resumeAtCapture)
				{
					this.CheckTimeout();
					int start = runstack[i++];
					this.Capture(1, start, pos);
					runtrack[--runtrackpos] = start;
					runtrack[--runtrackpos] = 3;
					this.CheckTimeout();
					if (pos < textend && text[pos++] == '"')
					{
						this.CheckTimeout();
						start = runstack[i++];
						this.Capture(0, start, pos);
						runtrack[--runtrackpos] = start;
						runtrack[--runtrackpos] = 3;
						break;
					}
				}
				this.runtrackpos = runtrackpos;
				this.runstackpos = i;
				this.EnsureStorage();
				runtrackpos = this.runtrackpos;
				i = this.runstackpos;
				runtrack = this.runtrack;
				runstack = this.runstack;
				int op = runtrack[runtrackpos++];
				this.CheckTimeout();
				resumeAtCapture = false;
				if (op == 1)
				{
					i++;
				}
				else if (op == 2)
				{
					// Releases one char; the frame is re-pushed while chars remain, so "ab" then
					// end of text retries with just "a" before failing.
					pos = runtrack[runtrackpos++];
					int left = runtrack[runtrackpos++];
					if (left > 0)
					{
						runtrack[--runtrackpos] = left - 1;
						runtrack[--runtrackpos] = pos - 1;
						runtrack[--runtrackpos] = 2;
					}
					resumeAtCapture = true;
				}
				else if (op == 3)
				{
					runstack[--i] = runtrack[runtrackpos++];
					this.Uncapture();
				}
				else
				{
					pos = runtrack[runtrackpos++];
					break;
				}
			}
			this.CheckTimeout();
			this.runtextpos = pos;
		}

		/// <summary>
		/// Anchors on the literal's final '"' at runtextpos+17 and confirms the full 18 chars only
		/// there.
		/// </summary>
		protected override bool FindFirstChar()
		{
			string text = this.runtext;
			int textend = this.runtextend;
			int i = this.runtextpos + 17;
			while (i < textend)
			{
				char c = text[i];
				int shift;
				if (c != '"')
				{
					shift = BadCharShift(c);
				}
				else if (string.CompareOrdinal(text, i - 17, Literal, 0, 18) != 0)
				{
					shift = 1;
				}
				else
				{
					this.runtextpos = i - 17;
					return true;
				}
				i += shift;
			}
			this.runtextpos = this.runtextend;
			return false;
		}

		/// <summary>
		/// Same rule against the 18-char literal: 'd' last occurs at index 15, so a 'd' there
		/// shifts 2.
		/// </summary>
		private static int BadCharShift(char c)
		{
			switch (c)
			{
				case '-':
					return 4;
				case '=':
					return 1;
				case 'a':
					return 7;
				case 'd':
					return 2;
				case 'e':
					return 5;
				case 'h':
					return 8;
				case 'i':
					return 3;
				case 'p':
					return 6;
				case 's':
					return 9;
				case 't':
					return 15;
				case 'z':
					return 11;
				default:
					return 18;
			}
		}

		protected override void InitTrackCount()
		{
			this.runtrackcount = 6;
		}
	}
	internal class DataPzShapeRegexFactory12 : RegexRunnerFactory
	{
		protected override RegexRunner CreateInstance()
		{
			return new DataPzShapeRegexRunner12();
		}
	}
	public class DataPzShapeRegex : Regex
	{
		public DataPzShapeRegex()
		{
			this.pattern = "data-pz-shape-id=\"(?<Guid>[a-fA-F0-9\\-]+)\"";
			base.roptions = RegexOptions.None;
			this.internalMatchTimeout = TimeSpan.FromTicks(-10000L);
			this.factory = new DataPzShapeRegexFactory12();
			// The named group "Guid" is number 1; 0 is the whole match.
			this.capnames = new System.Collections.Hashtable();
			this.capnames.Add("0", 0);
			this.capnames.Add("Guid", 1);
			this.capslist = new string[]
			{
				"0",
				"Guid"
			};
			this.capsize = 2;
			this.InitializeReferences();
		}
		public DataPzShapeRegex(TimeSpan matchTimeout) : this()
		{
			Regex.ValidateMatchTimeout(matchTimeout);
			this.internalMatchTimeout = matchTimeout;
		}
	}
}

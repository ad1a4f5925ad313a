/*
 * Splits text held in a StringBuilder into tokens, one call at a time. FirstToken resets the read
 * position, and NextToken skips spaces, then reads a double-quoted string, a single-quoted string,
 * a bracketed name, a one-character separator or a run of other characters. After each call,
 * TokType, LastBreak, TokenStart and Position describe the token just read, and FullToken gives
 * its raw text including quotes. NextToken returns null once the text is used up. For "Orders.Id =
 * 'a''b'" the tokens are "Orders", ".", "Id", "=" and "a'b".
 */
using System;
using System.Text;

namespace Korzh.EasyQuery{
	public class StringTokenizer {
		public enum TokenType {Space, Separator, Identifier, CString, PascalString, AIdent, DQIdent, SqIdent, Special, Break};
		
		/// <summary>
		/// These are the default sets. '[' counts as a separator, so a bracketed name is split into
		/// pieces unless ProcessAIdents is set.
		/// </summary>
		string spaces = " \t";
		string separators = "()[]{}<>.,;:=@+-*/\"'\\";
		
		private StringBuilder source;
        private bool _processAIdents;
		private TokenType _tokenType;
		private TokenType _lastBreak;
		//current read position
		private int position;
		//current token start
		private int tokenStart;
		
		/// <summary>
		/// Null separators or spaces keep the defaults. The builder is held by reference, so later
		/// edits to it change what is tokenized.
		/// </summary>
		public StringTokenizer(StringBuilder source, string separators, string spaces) {
			this.source = source;
			if(separators != null) this.separators = separators;
			if(spaces != null) this.spaces = spaces;
		}
		
		public StringTokenizer(StringBuilder source, string separators) : this(source, separators, null) {
		}
		
		public StringTokenizer(string s) : this(new StringBuilder(s), null) {
		}
        /// <summary>
        /// If set, Aquoted identifier (Microsoft specific) will be parsed as a single token instead of some different ones...
        /// </summary>
        public bool ProcessAIdents {
            get { return _processAIdents; }
            set { _processAIdents = value; }
        }

        public TokenType TokType{
            get { return _tokenType; }
        }
	
		public TokenType LastBreak{
            get { return _lastBreak; }  
        } 
        /// <summary>
        /// Position of last token char in source string
        /// </summary>
        public int Position {
            get { return position; }
        }
        /// <summary>
        /// Position of first token char in source string
        /// </summary>
        public int TokenStart {
            get { return tokenStart; }
        }
		
		bool IsSpace(char c){
			return spaces.IndexOf(c) >= 0;
		}
		
		bool IsSeparator(char c){
			return separators.IndexOf(c) >= 0;
		}

		bool IsCQuote(char c){
			return c == '"';
		}
		
		bool IsPascalQuote(char c){
			return c == '\'';
		}
		
		bool IsAQuote1(char c){
			return c == '['; 
		}

		bool IsAQuote2(char c){
			return c == ']'; 
		}
		
		void SkipSpaces(){
			while(position < source.Length && IsSpace(source[position]))
				position++;
		}
		
		public string FirstToken() {
			position = 0;
			return NextToken();
		}
		
		/// <summary>
		/// Position ends one past the token's last character, and the next call resumes scanning
		/// from there.
		/// </summary>
		public string NextToken(){
			string result = null;
			SkipSpaces();
			if(position < source.Length) {
				tokenStart = position;
				// Double-quoted text is reported as DQIdent and, unlike a single-quoted string,
				// can be followed by a dotted name part.
				if(IsCQuote(source[position])){
					result = RunCString();
					_tokenType = TokenType.DQIdent;
                    _lastBreak = GetBreakAfterIdent();
				}
				else if(IsPascalQuote(source[position])) {
					result = RunPascalString();
					_tokenType = TokenType.PascalString;
                    _lastBreak = TokenType.Break;
				}
                else if (IsAQuote1(source[position]) && ProcessAIdents)
                {
                    result = RunAString();
                    _tokenType = TokenType.SqIdent;
                    _lastBreak = GetBreakAfterIdent();
                }
				else if(IsSeparator(source[position])){
					position++;
					_tokenType = TokenType.Special;
					result = source.ToString(tokenStart, position - tokenStart);
					_lastBreak = TokenType.Break;
				}else{
					// The run stops at a space, a separator or a double quote. For example, abc"x"
					// yields "abc" and then "x".
					while(position < source.Length 
						&& !IsSpace(source[position])
                        && !IsSeparator(source[position]) 
					  && !IsCQuote(source[position]))
						position++;
					result = source.ToString(tokenStart, position - tokenStart);
					_tokenType = TokenType.AIdent;
					_lastBreak = GetBreakAfterIdent();
				}
          }
          return result;
		}
        /// <summary>
        /// An identifier right before "." goes on into a dotted name (Separator); any other is
        /// ended by a break (space, delimiter or the end of the text).
        /// </summary>
        TokenType GetBreakAfterIdent() {
            return position < source.Length && source[position] == '.' ? TokenType.Separator : TokenType.Break;
        }

        /// <summary>
        /// Returns the last processed token with all possible spaces 
        /// </summary>
        public string FullToken {
            get { return source.ToString(tokenStart, position - tokenStart); }
        }

		/// <summary>
		/// Reads from the opening quote to the closing one, and turns each doubled quote into one:
		/// "a""b" yields a"b. An unterminated string stops at the end of the text with whatever was
		/// collected.
		/// </summary>
		string RunCString() {
			StringBuilder sb = new StringBuilder(100);
			if(IsCQuote(source[position])) {
				position++;
				while(position < source.Length) {
					if(IsCQuote(source[position])) {
						if(position < source.Length - 1 && IsCQuote(source[position+1])) { // double quote
							sb.Append(source[position]);
							position += 2;
						} else {
							position++;
							break;
						}
					} else {
						sb.Append(source[position]);
						position++;
					}
				}
			}
			return sb.ToString();
		}
		
		string RunPascalString() {
			StringBuilder sb = new StringBuilder(100);
			if(IsPascalQuote(source[position])) {
				position++;
				while(position < source.Length) {
					if(IsPascalQuote(source[position])) {
						if(position < source.Length - 1 && IsPascalQuote(source[position+1])) { // double quote
							sb.Append(source[position]);
							position += 2;
						} else {
							position++;
							break;
						}
					} else {
						sb.Append(source[position]);
						position++;
					}
				}
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Copies everything up to the first ']', with no escape: "[Order Details]" yields "Order
		/// Details". An unclosed bracket runs to the end of the text.
		/// </summary>
		string RunAString() {
			StringBuilder sb = new StringBuilder(100);
			if(IsAQuote1(source[position])) {
				position++;
				while(position < source.Length) {
					if(IsAQuote2(source[position])) { 
						position++;
						break;
					} else {
						sb.Append(source[position]);
						position++;
					}
				}
			}
			return sb.ToString();
		}
	}
}

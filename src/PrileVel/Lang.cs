using System.Collections.Generic;
using System.ComponentModel;

namespace PrileVel
{
	/// <summary>
	/// Interface texts: a table of languages, each a key to text table, and a key to Id table
	/// that the language "*" shows.
	/// </summary>
	public class Lang : INotifyPropertyChanged
	{
		private readonly Dictionary<string, Dictionary<string, string>> Table;
		private readonly Dictionary<string, string> Id;
		private string _current;

		public event PropertyChangedEventHandler PropertyChanged;

		public Lang(Dictionary<string, Dictionary<string, string>> table, Dictionary<string, string> id)
		{
			Table = table;
			Id = id;
		}

		public Dictionary<string, string> Words { get; private set; }

		/// <summary>
		/// Setting a name the table lacks throws KeyNotFoundException.
		/// </summary>
		public string Current
		{
			get
			{
				return _current;
			}
			set
			{
				Words = value == "*" ? Id : Table[value];
				_current = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Words)));
			}
		}
	}
}

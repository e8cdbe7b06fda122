// Stand-in for LabelManager2, the COM automation type library of LABELVIEW, the host program,
// which is not to be had here. It holds only the members that Lppx2Helper and LVFix call.
// A label file is read as text, one formula expression a line, and Save writes them back.
namespace LabelManager2
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	public class Application
	{
		public Application()
		{
			Documents = new Documents();
		}

		public string Name { get; set; }

		public string FullName { get; set; }

		public string DefaultFilePath { get; set; }

		public int PID { get; set; }

		public Documents Documents { get; private set; }
	}

	public class Documents
	{
		public string DefaultExt
		{
			get
			{
				return ".lbl";
			}
		}

		public Document Open(string fileName, bool readOnly)
		{
			return new Document(fileName, readOnly);
		}
	}

	public class Document
	{
		private readonly string _fileName;

		public Document(string fileName, bool readOnly)
		{
			_fileName = fileName;
			ReadOnly = readOnly;
			Variables = new Variables(File.ReadAllLines(fileName).Select(line => new Formula { Expression = line }));
		}

		public bool ReadOnly { get; private set; }

		public Variables Variables { get; private set; }

		public void Save()
		{
			File.WriteAllLines(_fileName, Variables.Formulas.Expressions);
		}

		public void Close(bool save)
		{
			if (save)
				Save();
		}
	}

	public class Variables
	{
		public Variables(IEnumerable<Formula> formulas)
		{
			Formulas = new Formulas(formulas);
		}

		public Formulas Formulas { get; private set; }
	}

	public class Formulas
	{
		private readonly List<Formula> _formulas;

		public Formulas(IEnumerable<Formula> formulas)
		{
			_formulas = formulas.ToList();
		}

		public int Count
		{
			get
			{
				return _formulas.Count;
			}
		}

		internal IEnumerable<string> Expressions
		{
			get
			{
				return _formulas.Select(formula => formula.Expression);
			}
		}

		// 1-based, as in LABELVIEW's collections.
		public Formula Item(int index)
		{
			return _formulas[index - 1];
		}
	}

	public class Formula
	{
		public string Expression { get; set; }
	}
}

/*
 * One listed label file: its path, shown name and selection state.
 */
namespace LVFix
{
	public sealed class LabelStruct
	{
		public string ShortLabelName
		{
			get; set;
		}

		public string FullLabelName
		{
			get; set;
		}

		public bool IsChecked
		{
			get; set;
		}
	}
}

using System.Globalization;
using System.Text;

using CommunityToolkit.Mvvm.Input;

using RALVALIA.Core.Slides;

namespace RALVALIA.Presentation.Slides;

/// <summary>A history item that opens a recently used deck.</summary>
public sealed class RecentDeckItem
{
	public RecentDeckItem(RecentDeck item, Func<string, Task> open, Func<bool> canOpen)
	{
		Path = item.Path;
		ThumbnailPath = item.ThumbnailPath;
		Title = item.Title;
		OpenName = "Open " + item.Title;
		// The label is fixed when built; an item built yesterday keeps saying "Today" until the
		// list reloads.
		DateLabel = FormatDate(item.Date, DateTimeOffset.Now, CultureInfo.CurrentCulture);
		OpenCommand = new AsyncRelayCommand(() => open(item.Path), canOpen);
	}

	public string Title { get; }
	public string OpenName { get; }
	public string DateLabel { get; }
	public string Path { get; }
	public string? ThumbnailPath { get; }
	public IAsyncRelayCommand OpenCommand { get; }

	/// <summary>Human-readable local opened date: Today, Yesterday, or a culture-owned date.</summary>
	public static string FormatDate(DateTimeOffset? date, DateTimeOffset now, CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(culture);
		if (date is null)
			return "";
		// Both dates are compared as local calendar days, so a deck opened just before midnight
		// reads "Yesterday" after it.
		var opened = date.Value.LocalDateTime.Date;
		var current = now.LocalDateTime.Date;
		if (opened == current)
			return "Today";
		if (opened == current.AddDays(-1))
			return "Yesterday";
		var calendar = culture.DateTimeFormat.Calendar;
		// Era is compared too, since calendars with eras can repeat a year number.
		var sameYear = calendar.GetYear(opened) == calendar.GetYear(current)
			&& calendar.GetEra(opened) == calendar.GetEra(current);
		// A different year needs the year; the current year needs the day and month.
		var pattern = sameYear
			? culture.DateTimeFormat.MonthDayPattern
			: culture.DateTimeFormat.LongDatePattern;
		return opened.ToString(AbbreviatedDatePattern(pattern), culture);
	}

	/// <summary>
	/// Abbreviates the month name and drops the day name in a localized pattern,
	/// leaving quoted and escaped text untouched.
	/// </summary>
	private static string AbbreviatedDatePattern(string pattern)
	{
		var result = new StringBuilder();
		for (var index = 0; index < pattern.Length;)
		{
			var marker = pattern[index];
			// Quoted text is copied as is; a backslash inside skips the next character so an
			// escaped quote does not end it.
			if (marker is '"' or '\'')
			{
				var end = index + 1;
				while (end < pattern.Length)
				{
					if (pattern[end] == '\\')
						end = Math.Min(end + 2, pattern.Length);
					else if (pattern[end++] == marker)
						break;
				}
				result.Append(pattern, index, end - index);
				index = end;
			}
			else if (marker == '\\')
			{
				// A lone trailing backslash copies just itself.
				var count = Math.Min(2, pattern.Length - index);
				result.Append(pattern, index, count);
				index += count;
			}
			else
			{
				var end = index + 1;
				while (end < pattern.Length && pattern[end] == marker)
					end++;
				var count = end - index;
				// Three or more M's name the month: abbreviate it. Three or more
				// d's name the weekday: drop it.
				if (marker == 'M' && count >= 3)
					result.Append("MMM");
				else if (marker != 'd' || count < 3)
					result.Append(pattern, index, count);
				index = end;
			}
		}
		// Dropping the weekday can leave separators at the ends, such as ", MMM d", so they are
		// trimmed.
		return result.ToString().Trim(' ', ',', '،');
	}
}

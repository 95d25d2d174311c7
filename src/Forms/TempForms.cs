// TEMPORARY: removed when the real forms arrive.
using System.Collections.Generic;
using System.Windows.Forms;
using AirRadioDemo.Models;
namespace AirRadioDemo.Forms
{
    internal sealed class RemoveChoiceForm : Form { public string Choice { get; set; } }
    internal sealed class ScheduleInfoForm : Form { public ScheduleInfoForm(List<ScheduleRule> r, List<string> c) { } }
    internal sealed class ProgramCreatorForm : Form { public ProgramCreatorForm(IEnumerable<Song> s, IEnumerable<string> c, List<ProgramListItem> l, List<ProgramScheduleItem> p) { ProgramLists = l; ProgramSchedules = p; } public List<ProgramListItem> ProgramLists { get; set; } public List<ProgramScheduleItem> ProgramSchedules { get; set; } }
}

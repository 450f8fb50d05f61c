/*
 * Builds TimetableItem arrays from SQL Server rows, one item per distinct SkemaBegivenhed_ID.
 * TimeTable connects and assembles a SELECT whose joins and columns follow ObjectType and
 * ControlOptions. On first use it also loads the FormatAndContent settings and flags which
 * placeholders each template holds. Each run of adjacent rows sharing a SkemaBegivenhed_ID is one
 * event: per row a *Add method and BodyAdd collect distinct values into instance arrays. At the
 * run's end a *Replace method fills placeholders such as <Course> in the subject, location and
 * teacher templates, ConcatBodyStr builds the body, and Initvars empties every array, all of it
 * state shared by every call on the instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UMS.Common;
using UMS.Data.Models;
using UMS.Data.Models.Helpers;
using Microsoft.Data.SqlClient;

namespace TimeTableDLL
{
    /// <summary>
    /// Holds the connection values given to the constructor, the settings loaded once from
    /// TimeTableContentAndFormatSettings, and the per-event accumulators. TimeTable is the entry
    /// point; the other public methods are the steps it calls, and they depend on the accumulators
    /// being filled and cleared in that order.
    /// </summary>
    public class TimeTableDLL
    {
        /// <summary>
        /// Connection values from the constructor, used only by Connect2SQLServer. TimeTable
        /// returns null without opening a connection when SQLServer or SQLDataBaseName is empty.
        /// </summary>
        private readonly string SQLServer = "";
        private readonly string SQLDataBaseName = "";
        /// <summary>
        /// An empty SQLUser selects Trusted_Connection=Yes and SQLPassword is then not used.
        /// Otherwise both values go into UID and PWD with single quotes doubled.
        /// </summary>
        private readonly string SQLUser = "";
        private readonly string SQLPassword = "";
        /// <summary>
        /// Interpolated into the connection string through bool.ToString(), so the string reads
        /// Encrypt=True or Encrypt=False.
        /// </summary>
        private bool SQLConnectionEncryption = false;

        /// <summary>
        /// Seconds allowed for the timetable query; 1800 seconds is half an hour. It is set only on
        /// the timetable command, so the settings query in LoadFormatAndContentSettings keeps the
        /// SqlCommand default.
        /// </summary>
        private readonly int CommandTimeOut = 1800;

        /// <summary>
        /// Written between values by ConcatStr, so three collected room numbers become "101, 102,
        /// 103" where a template had &lt;Room&gt;.
        /// </summary>
        private readonly string FieldSeperator = ", ";

        /// <summary>
        /// Each flag is set to false by ConcatStr once it joins a non-empty list for its target,
        /// and all four are set back to true at the end of every event just before the *Replace
        /// call. After the replace, SubjectStringEmpty still true means no subject placeholder
        /// received any collected value, and TimeTable then falls back to the event's Comments
        /// value for the subject.
        /// </summary>
        private bool SubjectStringEmpty = true;
        private bool LocationStringEmpty = true;
        private bool BodyStringEmpty = true;
        private bool TeacherStringEmpty = true;

        /// <summary>
        /// Guards the one-time settings load in TimeTable. Once LoadFormatAndContentSettings and
        /// SetSchemaBooleans have both succeeded, later calls on the same instance reuse
        /// FormatAndContents and never reread the settings table, so settings changes need a new
        /// instance to take effect.
        /// </summary>
        private bool IsSchemaSettingsLoaded = false;

        /// <summary>
        /// Each accumulator array below is allocated with one more slot than this, 10001 in all,
        /// and ResetArrays walks the indexes below this value when clearing.
        /// </summary>
        private readonly static int TimeTableMaxArrSize = 10000;

        /// <summary>
        /// One entry per TimeTableContentAndFormatSettings ID, carrying the template strings, Show
        /// flags, Include flags, language, color and the admin server IDs the settings apply to.
        /// Filled by LoadFormatAndContentSettings and searched by admin server ID whenever the
        /// admin server changes between rows.
        /// </summary>
        readonly List<FormatAndContent> FormatAndContents = new List<FormatAndContent>();
        readonly string TimeZoneOffsetString = DateTimeHelper.GetTimeZoneOffsetAsString();

        /// <summary>
        /// Subject accumulators: one array per placeholder of the subject template, each paired
        /// with a counter that is both the number of stored values and the next free index. The
        /// *Add methods fill them only when the matching Include flag is set, the *Replace methods
        /// join them, and Initvars clears them after each event.
        /// </summary>
        private string[] SubjectActivity = new string[TimeTableMaxArrSize + 1];
        private int SubjectActivityCounter = 0;
        /// <summary>
        /// Holds ActivityDescription column values for &lt;Activity Description&gt; in the subject
        /// template.
        /// </summary>
        private string[] SubjectActivityDescription = new string[TimeTableMaxArrSize + 1];
        private int SubjectActivityDescriptionCounter = 0;
        private string[] SubjectActivityShortDescription = new string[TimeTableMaxArrSize + 1];
        private int SubjectActivityShortDescriptionCounter = 0;
        /// <summary>
        /// Holds Description column values for &lt;Course&gt;; the same column feeds BodyCourse for
        /// the body.
        /// </summary>
        private string[] SubjectCourse = new string[TimeTableMaxArrSize + 1];
        private int SubjectCourseCounter = 0;
        private string[] SubjectCourseDescription = new string[TimeTableMaxArrSize + 1];
        private int SubjectCourseDescriptionCounter = 0;
        /// <summary>
        /// Holds the Fornavne and Efternavn columns joined by one space, so two empty columns still
        /// store a single space.
        /// </summary>
        private string[] SubjectTeacherName = new string[TimeTableMaxArrSize + 1];
        private int SubjectTeacherNameCounter = 0;
        /// <summary>
        /// Holds Initialer values for &lt;Teacher Initials&gt;, kept apart from the names so a
        /// template can show either one.
        /// </summary>
        private string[] SubjectTeacherInitials = new string[TimeTableMaxArrSize + 1];
        private int SubjectTeacherInitialsCounter = 0;
        /// <summary>
        /// Holds RoomNumber values only; &lt;Room Name&gt; draws on SubjectRoomName, unlike the
        /// body, which joins both into one string.
        /// </summary>
        private string[] SubjectRoom = new string[TimeTableMaxArrSize + 1];
        private int SubjectRoomCounter = 0;
        /// <summary>
        /// Holds RoomName values for &lt;Room Name&gt;.
        /// </summary>
        private string[] SubjectRoomName = new string[TimeTableMaxArrSize + 1];
        private int SubjectRoomNameCounter = 0;
        /// <summary>
        /// Holds Comments column values from every row of the event, deduplicated.
        /// </summary>
        private string[] SubjectComments = new string[TimeTableMaxArrSize + 1];
        private int SubjectCommentsCounter = 0;
        /// <summary>
        /// Holds Homework column values for &lt;Homework&gt;; the UMS_HomeWork value is not placed
        /// here.
        /// </summary>
        private string[] SubjectHomework = new string[TimeTableMaxArrSize + 1];
        private int SubjectHomeworkCounter = 0;
        /// <summary>
        /// Holds Label column values for &lt;Label&gt;.
        /// </summary>
        private string[] SubjectLabel = new string[TimeTableMaxArrSize + 1];
        private int SubjectLabelCounter = 0;
        /// <summary>
        /// Holds BlockType column values for &lt;BlockType&gt;.
        /// </summary>
        private string[] SubjectBlockType = new string[TimeTableMaxArrSize + 1];
        private int SubjectBlockTypeCounter = 0;

        /// <summary>
        /// Location accumulators, laid out like the Subject arrays but feeding the location
        /// template and marking StringType.Location in ConcatStr.
        /// </summary>
        private string[] LocationActivity = new string[TimeTableMaxArrSize + 1];
        private int LocationActivityCounter = 0;
        private string[] LocationActivityDescription = new string[TimeTableMaxArrSize + 1];
        private int LocationActivityDescriptionCounter = 0;
        private string[] LocationActivityShortDescription = new string[TimeTableMaxArrSize + 1];
        private int LocationActivityShortDescriptionCounter = 0;
        /// <summary>
        /// Description values for &lt;Course&gt; in the location template; a value wanted by both
        /// templates is stored once in each target's array.
        /// </summary>
        private string[] LocationCourse = new string[TimeTableMaxArrSize + 1];
        private int LocationCourseCounter = 0;
        private string[] LocationCourseDescription = new string[TimeTableMaxArrSize + 1];
        private int LocationCourseDescriptionCounter = 0;
        /// <summary>
        /// Fornavne and Efternavn joined by a space, for &lt;Teacher Name&gt; in the location
        /// template.
        /// </summary>
        private string[] LocationTeacherName = new string[TimeTableMaxArrSize + 1];
        private int LocationTeacherNameCounter = 0;
        private string[] LocationTeacherInitials = new string[TimeTableMaxArrSize + 1];
        private int LocationTeacherInitialsCounter = 0;
        /// <summary>
        /// RoomNumber values for &lt;Room&gt; in the location template.
        /// </summary>
        private string[] LocationRoom = new string[TimeTableMaxArrSize + 1];
        private int LocationRoomCounter = 0;
        private string[] LocationRoomName = new string[TimeTableMaxArrSize + 1];
        private int LocationRoomNameCounter = 0;
        private string[] LocationComments = new string[TimeTableMaxArrSize + 1];
        private int LocationCommentsCounter = 0;
        private string[] LocationHomework = new string[TimeTableMaxArrSize + 1];
        private int LocationHomeworkCounter = 0;
        private string[] LocationLabel = new string[TimeTableMaxArrSize + 1];
        private int LocationLabelCounter = 0;
        private string[] LocationBlockType = new string[TimeTableMaxArrSize + 1];
        private int LocationBlockTypeCounter = 0;

        /// <summary>
        /// Teacher accumulators feeding the teacher template. The Teacher prefix names the template
        /// target, not the object type being listed.
        /// </summary>
        private string[] TeacherActivity = new string[TimeTableMaxArrSize + 1];
        private int TeacherActivityCounter = 0;
        private string[] TeacherActivityDescription = new string[TimeTableMaxArrSize + 1];
        private int TeacherActivityDescriptionCounter = 0;
        private string[] TeacherActivityShortDescription = new string[TimeTableMaxArrSize + 1];
        private int TeacherActivityShortDescriptionCounter = 0;
        private string[] TeacherCourse = new string[TimeTableMaxArrSize + 1];
        private int TeacherCourseCounter = 0;
        private string[] TeacherCourseDescription = new string[TimeTableMaxArrSize + 1];
        private int TeacherCourseDescriptionCounter = 0;
        /// <summary>
        /// Fornavne and Efternavn joined by a space for &lt;Teacher Name&gt; in the teacher
        /// template.
        /// </summary>
        private string[] TeacherName = new string[TimeTableMaxArrSize + 1];
        private int TeacherNameCounter = 0;
        /// <summary>
        /// Initialer values for &lt;Teacher Initials&gt; in the teacher template.
        /// </summary>
        private string[] TeacherInitials = new string[TimeTableMaxArrSize + 1];
        private int TeacherInitialsCounter = 0;
        private string[] TeacherRoom = new string[TimeTableMaxArrSize + 1];
        private int TeacherRoomCounter = 0;
        private string[] TeacherRoomName = new string[TimeTableMaxArrSize + 1];
        private int TeacherRoomNameCounter = 0;
        private string[] TeacherComments = new string[TimeTableMaxArrSize + 1];
        private int TeacherCommentsCounter = 0;
        private string[] TeacherHomework = new string[TimeTableMaxArrSize + 1];
        private int TeacherHomeworkCounter = 0;
        private string[] TeacherLabel = new string[TimeTableMaxArrSize + 1];
        private int TeacherLabelCounter = 0;
        private string[] TeacherBlockType = new string[TimeTableMaxArrSize + 1];
        private int TeacherBlockTypeCounter = 0;

        /// <summary>
        /// Activity arrays with the same layout as the Subject arrays; Initvars clears them and
        /// their counters along with all the others.
        /// </summary>
        private string[] ActivityActivity = new string[TimeTableMaxArrSize + 1];
        private int ActivityActivityCounter = 0;
        private string[] ActivityActivityDescription = new string[TimeTableMaxArrSize + 1];
        private int ActivityActivityDescriptionCounter = 0;
        private string[] ActivityActivityShortDescription = new string[TimeTableMaxArrSize + 1];
        private int ActivityActivityShortDescriptionCounter = 0;
        private string[] ActivityCourse = new string[TimeTableMaxArrSize + 1];
        private int ActivityCourseCounter = 0;
        private string[] ActivityCourseDescription = new string[TimeTableMaxArrSize + 1];
        private int ActivityCourseDescriptionCounter = 0;
        /// <summary>
        /// Cleared with the other Activity arrays by Initvars.
        /// </summary>
        private string[] ActivityName = new string[TimeTableMaxArrSize + 1];
        private int ActivityNameCounter = 0;
        private string[] ActivityInitials = new string[TimeTableMaxArrSize + 1];
        private int ActivityInitialsCounter = 0;
        private string[] ActivityRoom = new string[TimeTableMaxArrSize + 1];
        private int ActivityRoomCounter = 0;
        private string[] ActivityRoomName = new string[TimeTableMaxArrSize + 1];
        private int ActivityRoomNameCounter = 0;
        private string[] ActivityComments = new string[TimeTableMaxArrSize + 1];
        private int ActivityCommentsCounter = 0;
        private string[] ActivityHomework = new string[TimeTableMaxArrSize + 1];
        private int ActivityHomeworkCounter = 0;
        private string[] ActivityLabel = new string[TimeTableMaxArrSize + 1];
        private int ActivityLabelCounter = 0;
        private string[] ActivityBlockType = new string[TimeTableMaxArrSize + 1];
        private int ActivityBlockTypeCounter = 0;

        /// <summary>
        /// Body accumulators, filled by BodyAdd according to the Show flags rather than template
        /// placeholders, and rendered as &lt;br&gt;-terminated lines by ConcatBodyStr when an event
        /// ends. They are filled for every ObjectType.
        /// </summary>
        private string[] BodyActivity = new string[TimeTableMaxArrSize + 1];
        private int BodyActivityCounter = 0;
        private string[] BodyActivityDescription = new string[TimeTableMaxArrSize + 1];
        private int BodyActivityDescriptionCounter = 0;
        private string[] BodyActivityShortDescription = new string[TimeTableMaxArrSize + 1];
        private int BodyActivityShortDescriptionCounter = 0;
        /// <summary>
        /// Description values shown in the body when ShowCourse is set.
        /// </summary>
        private string[] BodyCourse = new string[TimeTableMaxArrSize + 1];
        private int BodyCourseCounter = 0;
        private string[] BodyCourseDescription = new string[TimeTableMaxArrSize + 1];
        private int BodyCourseDescriptionCounter = 0;
        /// <summary>
        /// Combined strings of the form Fornavne + space + Efternavn + " - " + Initialer, built by
        /// BodyAdd.
        /// </summary>
        private string[] BodyTeacher = new string[TimeTableMaxArrSize + 1];
        private int BodyTeacherCounter = 0;
        /// <summary>
        /// Values of the LEKTIONSNR column, rendered with BodyType.LessonNumber.
        /// </summary>
        private string[] BodyLektionsnummer = new string[TimeTableMaxArrSize + 1];
        private int BodyLektionsnummerCounter = 0;
        /// <summary>
        /// Values of the CourseLevel column, shown when ShowCourseLevel is set.
        /// </summary>
        private string[] BodyCourseLevel = new string[TimeTableMaxArrSize + 1];
        private int BodyCourseLevelCounter = 0;
        private string[] BodyComments = new string[TimeTableMaxArrSize + 1];
        private int BodyCommentsCounter = 0;
        private string[] BodyHomework = new string[TimeTableMaxArrSize + 1];
        private int BodyHomeworkCounter = 0;
        private string[] BodyLabel = new string[TimeTableMaxArrSize + 1];
        private int BodyLabelCounter = 0;
        private string[] BodyBlockType = new string[TimeTableMaxArrSize + 1];
        private int BodyBlockTypeCounter = 0;
        /// <summary>
        /// Combined RoomNumber and RoomName strings from BodyAdd; these also become each item's
        /// Room property.
        /// </summary>
        private string[] BodyRoom = new string[TimeTableMaxArrSize + 1];
        private int BodyRoomCounter = 0;

        /// <summary>
        /// Turns the first Counter entries of Str into body text, one line per non-empty entry
        /// ending in &lt;br&gt;. When Prefix is true and Language is not _UNDETERMINED, each line
        /// starts with a label chosen by BType and Language; Danish gets its own wording and every
        /// other language the English one. For example Str {"Math", "", "Physics"}, Counter 3,
        /// BType Course, English_UnitedKingdom, Prefix true gives "Course: Math&lt;br&gt;Course:
        /// Physics&lt;br&gt;".
        /// </summary>
        public static string ConcatBodyStr(string[] Str, int Counter, BodyType BType, LanguageTypes Language, bool Prefix)
        {
            StringBuilder NewStr = new StringBuilder() { };

            // With Counter 0 the result is the empty string. The loop gives the same result when
            // every entry is null or empty, and TimeTable tests for an empty result to leave parts
            // and newlines out of the body.
            if (Counter == 0) { return ""; } //empty string

            // Only indexes below Counter are read, so the caller's counter must equal the number
            // of stored values; slots beyond it are never looked at.
            for (int Counts = 0; Counts < Counter; Counts++)
            {
                // Null and empty entries produce neither a label nor a <br>, so the one-element
                // arrays TimeTable builds for an empty UMS comment or homework yield the empty
                // string.
                if (!(string.IsNullOrEmpty(Str[Counts])) && (Str[Counts] != null))
                {
                    // Labels are added only when the caller asks for them and a concrete language
                    // is known. With Prefix false, as TimeTable uses for the item's Activity,
                    // ActivityDescription, ActivityShortDescription and Room properties, the lines
                    // are bare values.
                    if (Prefix && Language != LanguageTypes._UNDETERMINED)
                    {
                        // The label is chosen per entry, so each value repeats it: two rooms with
                        // Prefix on give "Room: 101<br>Room: 102<br>".
                        switch (BType)
                        {
                            // Used for ActivityDisplayName values collected in BodyActivity.
                            case BodyType.Activity:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        // Danish wording; the two English variants share the
                                        // English wording in the next case.
                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Aktivitet: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Activity: ");
                                                break;
                                            }

                                        // Any language other than Danish and the two English
                                        // variants lands here and gets the English label, so a
                                        // newly added language still produces labelled lines.
                                        default:
                                            {
                                                NewStr.Append("Activity: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Used for BodyActivityDescription, which BodyAdd reads from the
                            // ActivityDescription column.
                            case BodyType.ActivityDescription:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Aktivitets beskrivelse: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Activity description: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Activity description: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Course lines come from the Description column, collected only when
                            // ShowCourse is set.
                            case BodyType.Course:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Fag: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Course: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Course: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Course description lines come from the DescriptionShort column,
                            // collected only when ShowCourseDescription is set.
                            case BodyType.CourseDescription:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Fag beskrivelse: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Course description: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Course description: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Lesson number lines are rendered into TempLessonNumberStr for every
                            // event; the body includes them only when ShowLessonNumber is set.
                            case BodyType.LessonNumber:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Lektionsnummer: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Lesson number: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Lesson number: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Teacher lines carry the combined name and initials strings from
                            // BodyTeacher.
                            case BodyType.Teacher:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Lærer: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Teacher: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Teacher: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // The row Comments values and the single UMS_Comments string share
                            // this label. TimeTable passes Prefix false for the UMS string when
                            // row comments exist, so the label appears once for the pair.
                            case BodyType.Comments:
                            case BodyType.UMS_Comments:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Kommentar: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Comment: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Comment: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Course level lines come from the CourseLevel column.
                            case BodyType.CourseLevel:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Niveau: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Level: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Level: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Homework and UMS_Homework share this label, with the same
                            // suppression TimeTable applies to comments.
                            case BodyType.Homework:
                            case BodyType.UMS_Homework:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Lektier: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Homework: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Homework: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Short description lines come from the ActivityShortDescription
                            // column.
                            case BodyType.ActivityShortDescription:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Aktivitets korte beskrivelse: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Activity short description: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Activity short description: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Every branch writes the same text, so label lines read the same in
                            // all languages.
                            case BodyType.Label:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Label: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Label: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Label: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // As with Label, all branches write the same block type label.
                            case BodyType.BlockType:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Type: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Type: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Type: ");
                                                break;
                                            }
                                    }

                                    break;
                                }

                            // Room lines carry the combined RoomNumber and RoomName strings from
                            // BodyRoom.
                            case BodyType.Room:
                                {
                                    switch (Language)
                                    {
                                        case LanguageTypes._UNDETERMINED:
                                            {
                                                // Nothing
                                                break;
                                            }

                                        case LanguageTypes.Danish:
                                            {
                                                NewStr.Append("Lokale: ");
                                                break;
                                            }

                                        case LanguageTypes.English_UnitedStates:
                                        case LanguageTypes.English_UnitedKingdom:
                                            {
                                                NewStr.Append("Room: ");
                                                break;
                                            }

                                        default:
                                            {
                                                NewStr.Append("Room: ");
                                                break;
                                            }
                                    }

                                    break;
                                }
                        }
                    }

                    // The value follows its label on the same line and <br> ends every entry, so
                    // the body uses HTML-style breaks; TimeTable adds Environment.NewLine
                    // separately after the teacher, comment and homework parts.
                    NewStr.Append(Str[Counts] + "<br>");
                }
            }

            // Lines keep the order in which values were first stored across the event's rows,
            // which follows the query's sort order.
            return NewStr.ToString();
        }

        /// <summary>
        /// Joins the first Counter non-null entries of Str with FieldSeperator for substitution
        /// into a template, and records that the target named by SType received values. For example
        /// {"101", "102"} with Counter 2 and StringType.Subject returns "101, 102" and sets
        /// SubjectStringEmpty to false. That side effect is why it is an instance method while
        /// ConcatBodyStr is static.
        /// </summary>
        public string ConcatStr(string[] Str, int Counter, StringType SType)
        {
            StringBuilder NewStr = new StringBuilder() { };

            // The early return leaves the StringEmpty flag untouched, so a placeholder with
            // nothing collected is replaced by the empty string without counting as content.
            if (Counter == 0) { return ""; } //empty string

            // The flag is cleared whenever Counter is positive, even if the stored values are
            // blank; a teacher name built from two empty columns is a single space and still
            // clears it.
            switch (SType)
            {
                case StringType.Subject:
                    {
                        SubjectStringEmpty = false;
                        break;
                    }

                case StringType.Location:
                    {
                        LocationStringEmpty = false;
                        break;
                    }

                case StringType.Body:
                    {
                        BodyStringEmpty = false;
                        break;
                    }


                case StringType.Teacher:
                    {
                        TeacherStringEmpty = false;
                        break;
                    }
            }

            // Empty strings are kept but add no text, and the separator is only written once the
            // builder already holds text, so {"", "A", "B"} gives "A, B" with no leading
            // separator.
            for (int Counts = 0; Counts < Counter; Counts++)
            {
                if (!(Str[Counts] == null))
                {
                    if (NewStr.Length > 0)
                    {
                        NewStr.Append(FieldSeperator);
                    }

                    // Values keep the order in which AddToArr stored them, so the first row of the
                    // event contributes first.
                    NewStr.Append(Str[Counts]);
                }
            }

            // The result replaces every occurrence of the placeholder in the caller's template
            // copy.
            return NewStr.ToString();
        }

        /// <summary>
        /// Adds one row's values to the Body arrays, each column only when its Show flag is set,
        /// except the three activity columns, which are always read. DBNull, empty strings and
        /// values already stored for the event are skipped. TimeTable calls it for every row after
        /// the ObjectType-specific *Add method, and since the arrays persist until Initvars runs at
        /// the event's end, repeated values across the event's rows collapse to one entry.
        /// </summary>
        public void BodyAdd(DataRow Fields, FormatAndContent CurrentFormatAndContent)
        {
            // Add to body
            if (Fields["ActivityDisplayName"] != DBNull.Value)
            {
                // Read without checking ShowActivity, because every item's Activity property is
                // built from BodyActivity whether or not the body shows it.
                string ActivityInField = Fields["ActivityDisplayName"].ToString();

                // Array.IndexOf scans the whole array; unused slots are null and never equal a
                // non-empty string, so only stored values match.
                if ((!String.IsNullOrEmpty(ActivityInField)) && (Array.IndexOf(BodyActivity, ActivityInField) == -1))
                {
                    BodyActivity[BodyActivityCounter] = ActivityInField;
                    BodyActivityCounter++;
                }
            }

            // Also read without a Show check; it feeds the item's ActivityDescription property as
            // well as the body.
            if (Fields["ActivityDescription"] != DBNull.Value)
            {
                string ActivityDescriptionInField = Fields["ActivityDescription"].ToString();

                if ((!String.IsNullOrEmpty(ActivityDescriptionInField)) && (Array.IndexOf(BodyActivityDescription, ActivityDescriptionInField) == -1))
                {
                    BodyActivityDescription[BodyActivityDescriptionCounter] = ActivityDescriptionInField;
                    BodyActivityDescriptionCounter++;
                }
            }

            // Feeds the item's ActivityShortDescription property and, when
            // ShowActivityShortDescription is set, the body.
            if (Fields["ActivityShortDescription"] != DBNull.Value)
            {
                string ActivityShortDescriptionInField = Fields["ActivityShortDescription"].ToString();

                if ((!String.IsNullOrEmpty(ActivityShortDescriptionInField)) && (Array.IndexOf(BodyActivityShortDescription, ActivityShortDescriptionInField) == -1))
                {
                    BodyActivityShortDescription[BodyActivityShortDescriptionCounter] = ActivityShortDescriptionInField;
                    BodyActivityShortDescriptionCounter++;
                }
            }

            if (Fields["ActivityShortDescription"] != DBNull.Value)
            {
                string ActivityShortDescriptionInField = Fields["ActivityShortDescription"].ToString();

                if ((!String.IsNullOrEmpty(ActivityShortDescriptionInField)) && (Array.IndexOf(BodyActivityShortDescription, ActivityShortDescriptionInField) == -1))
                {
                    BodyActivityShortDescription[BodyActivityShortDescriptionCounter] = ActivityShortDescriptionInField;
                    BodyActivityShortDescriptionCounter++;
                }
            }

            // With ShowCourse off the Description column is not read at all, so the body's course
            // part stays empty for the event.
            if (CurrentFormatAndContent.ShowCourse && Fields["Description"] != DBNull.Value)
            {
                string CourseInField = Fields["Description"].ToString();

                if ((!String.IsNullOrEmpty(CourseInField)) && (Array.IndexOf(BodyCourse, CourseInField) == -1))
                {
                    BodyCourse[BodyCourseCounter] = CourseInField;
                    BodyCourseCounter++;
                }
            }

            // DescriptionShort supplies the course description lines.
            if (CurrentFormatAndContent.ShowCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                string CourseDescriptionInField = Fields["DescriptionShort"].ToString();

                if ((!String.IsNullOrEmpty(CourseDescriptionInField)) && (Array.IndexOf(BodyCourseDescription, CourseDescriptionInField) == -1))
                {
                    BodyCourseDescription[BodyCourseDescriptionCounter] = CourseDescriptionInField;
                    BodyCourseDescriptionCounter++;
                }
            }

            // Lesson numbers are collected only when ShowLessonNumber is set, so
            // TempLessonNumberStr and the item's LessonNumberStr are empty otherwise.
            if (CurrentFormatAndContent.ShowLessonNumber && Fields["LEKTIONSNR"] != DBNull.Value)
            {
                // Stored as text, so rows of one event carrying 3, 3 and 4 leave {"3", "4"} and
                // render as two lesson number lines.
                string LessonNumberInField = Fields["LEKTIONSNR"].ToString();

                if ((!String.IsNullOrEmpty(LessonNumberInField)) && (Array.IndexOf(BodyLektionsnummer, LessonNumberInField) == -1))
                {
                    BodyLektionsnummer[BodyLektionsnummerCounter] = LessonNumberInField;
                    BodyLektionsnummerCounter++;
                }
            }

            // Missing columns count as empty strings, so the stored entry always has the shape
            // Fornavne + space + Efternavn + " - " + Initialer.
            if (CurrentFormatAndContent.ShowTeachers)
            {
                string Fornavn = "";
                string Efternavn = "";
                string Initialer = "";

                if (Fields["Fornavne"] != DBNull.Value)
                {
                    Fornavn = Fields["Fornavne"].ToString();
                }

                if (Fields["Efternavn"] != DBNull.Value)
                {
                    Efternavn = Fields["Efternavn"].ToString();
                }

                if (Fields["Initialer"] != DBNull.Value)
                {
                    Initialer = Fields["Initialer"].ToString();
                }

                // At least one of the three columns must be non-empty. With only Initialer "XY"
                // present the entry is two spaces, a hyphen, a space and the initials: "  - XY".
                if (!String.IsNullOrEmpty(Fornavn) || !String.IsNullOrEmpty(Efternavn) || !String.IsNullOrEmpty(Initialer))
                {
                    // Built per row, so every joined row naming someone yields a candidate entry
                    // for the event.
                    string newTeacher = Fornavn + " " + Efternavn + " - " + Initialer;

                    // Duplicates are tested on the whole combined string, so two rows with equal
                    // names but different Initialer give two entries.
                    if (Array.IndexOf(BodyTeacher, newTeacher) == -1)
                    {
                        BodyTeacher[BodyTeacherCounter] = newTeacher;
                        BodyTeacherCounter++;
                    }
                }
            }


            // Taken as is from CourseLevel; with ShowCourseLevel off nothing is collected and the
            // body has no level line.
            if (CurrentFormatAndContent.ShowCourseLevel && Fields["CourseLevel"] != DBNull.Value)
            {
                string CourseLevelInField = Fields["CourseLevel"].ToString();

                if ((!String.IsNullOrEmpty(CourseLevelInField)) && (Array.IndexOf(BodyCourseLevel, CourseLevelInField) == -1))
                {
                    BodyCourseLevel[BodyCourseLevelCounter] = CourseLevelInField;
                    BodyCourseLevelCounter++;
                }
            }

            // Row comments go to BodyComments; the event's one UMS_Comments value is added by
            // TimeTable after these are rendered.
            if (CurrentFormatAndContent.ShowComments && Fields["Comments"] != DBNull.Value)
            {
                string CommentsInField = Fields["Comments"].ToString();

                if ((!String.IsNullOrEmpty(CommentsInField)) && (Array.IndexOf(BodyComments, CommentsInField) == -1))
                {
                    BodyComments[BodyCommentsCounter] = CommentsInField;
                    BodyCommentsCounter++;
                }
            }

            // Row homework goes here; the UMS_HomeWork value is added by TimeTable after these
            // lines.
            if (CurrentFormatAndContent.ShowHomework && Fields["Homework"] != DBNull.Value)
            {
                string HomeworkInField = Fields["Homework"].ToString();

                if ((!String.IsNullOrEmpty(HomeworkInField)) && (Array.IndexOf(BodyHomework, HomeworkInField) == -1))
                {
                    BodyHomework[BodyHomeworkCounter] = HomeworkInField;
                    BodyHomeworkCounter++;
                }
            }

            // Label values appear in the body; the item's Label property instead takes the Label
            // column of the event's first row.
            if (CurrentFormatAndContent.ShowLabel && Fields["Label"] != DBNull.Value)
            {
                string LabelInField = Fields["Label"].ToString();

                if ((!String.IsNullOrEmpty(LabelInField)) && (Array.IndexOf(BodyLabel, LabelInField) == -1))
                {
                    BodyLabel[BodyLabelCounter] = LabelInField;
                    BodyLabelCounter++;
                }
            }

            // BlockType values appear in the body; the item's BlockType property takes the first
            // row's value.
            if (CurrentFormatAndContent.ShowBlockType && Fields["BlockType"] != DBNull.Value)
            {
                string BlockTypeInField = Fields["BlockType"].ToString();

                if ((!String.IsNullOrEmpty(BlockTypeInField)) && (Array.IndexOf(BodyBlockType, BlockTypeInField) == -1))
                {
                    BodyBlockType[BodyBlockTypeCounter] = BlockTypeInField;
                    BodyBlockTypeCounter++;
                }
            }

            // The entry joins number and name: "101" and "Lab" give "101 - Lab", a name alone
            // gives "Lab", a number alone "101", and neither gives nothing.
            if (CurrentFormatAndContent.ShowRoom)
            {
                // A DBNull number becomes the empty string so that the separator is written only
                // when a number precedes the name.
                string RoomInField = Fields["RoomNumber"] != DBNull.Value ? Fields["RoomNumber"].ToString() : "";

                // The room name is appended even when empty text, which leaves a number-only entry
                // unchanged.
                if (Fields["RoomName"] != DBNull.Value)
                {
                    if (!string.IsNullOrEmpty(RoomInField))
                    {
                        RoomInField += " - ";
                    }
                    RoomInField += Fields["RoomName"].ToString();
                }

                // The empty case is dropped here, so rows with neither column add nothing to
                // BodyRoom.
                if ((!String.IsNullOrEmpty(RoomInField)) && (Array.IndexOf(BodyRoom, RoomInField) == -1))
                {
                    BodyRoom[BodyRoomCounter] = RoomInField;
                    BodyRoomCounter++;
                }
            }
        }

        /// <summary>
        /// Stores Field at Arr[Counter] and advances Counter unless an equal string is already in
        /// the array, keeping each list free of duplicates in order of first appearance. Unlike
        /// BodyAdd it does not skip empty strings, so an empty column value or the single space of
        /// two empty name columns is stored. The counter is passed by reference so the caller's
        /// field advances.
        /// </summary>
        public static bool AddToArr(ref string[] Arr, ref int Counter, string Field)
        {
            // Counter is both the count of stored values and the index of the next free slot, so
            // values sit contiguously from index 0, which ResetArrays depends on.
            if (Array.IndexOf(Arr, Field) == -1)
            {
                Arr[Counter] = Field;
                Counter = Counter + 1;
            }

            // Always returns true; the callers shown do not read the result.
            return true;
        }

        /// <summary>
        /// Collects one row's values into the Subject, Location and Teacher arrays for a student
        /// timetable, each only when the matching IncludeStudent flag was set by the
        /// SetStudent*Booleans methods, that is, when the student template holds that placeholder.
        /// Each flag gates one column, so a template without &lt;Room&gt; never reads RoomNumber.
        /// TimeTable calls it once per row before BodyAdd.
        /// </summary>
        public void StudentAdd(DataRow Fields, FormatAndContent Item)
        {
            // Read once and reused for the three <Teacher Name> placeholders; a DBNull column
            // contributes an empty string.
            string Fornavn = "";
            string Efternavn = "";

            // The DBNull check matters because DBNull.ToString() would otherwise be stored as an
            // empty value in its place.
            if (Fields["Fornavne"] != DBNull.Value)
            {
                Fornavn = Fields["Fornavne"].ToString();
            }

            if (Fields["Efternavn"] != DBNull.Value)
            {
                Efternavn = Fields["Efternavn"].ToString();
            }

            // Subject placeholders come first; ActivityDisplayName supplies <Activity> in every
            // template.
            if (Item.IncludeStudentSubjectActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivity, ref SubjectActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeStudentSubjectActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivityDescription, ref SubjectActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeStudentSubjectActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivityShortDescription, ref SubjectActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            // The Description column supplies <Course>, and DescriptionShort <Course Description>.
            if (Item.IncludeStudentSubjectCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref SubjectCourse, ref SubjectCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeStudentSubjectCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref SubjectCourseDescription, ref SubjectCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            // The name is added without checking the combined value, so a row with neither column
            // still stores a single space, which later clears SubjectStringEmpty when the list is
            // joined.
            if (Item.IncludeStudentSubjectTeacherName)
            {
                AddToArr(ref SubjectTeacherName, ref SubjectTeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            // Initialer goes to its own list, independent of whether a name was found.
            if (Item.IncludeStudentSubjectTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref SubjectTeacherInitials, ref SubjectTeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            // <Room> takes RoomNumber and <Room Name> takes RoomName separately, unlike the body's
            // combined room string.
            if (Item.IncludeStudentSubjectRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref SubjectRoom, ref SubjectRoomCounter, Fields["RoomNumber"].ToString());
            }

            // A room name equal to one already stored for the event is not stored again.
            if (Item.IncludeStudentSubjectRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref SubjectRoomName, ref SubjectRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeStudentSubjectComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref SubjectComments, ref SubjectCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeStudentSubjectHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref SubjectHomework, ref SubjectHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeStudentSubjectLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref SubjectLabel, ref SubjectLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeStudentSubjectBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref SubjectBlockType, ref SubjectBlockTypeCounter, Fields["BlockType"].ToString());
            }


            // The location template reads the same columns into the Location arrays, so a value
            // used by both templates is stored once in each.
            if (Item.IncludeStudentLocationActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref LocationActivity, ref LocationActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeStudentLocationActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref LocationActivityDescription, ref LocationActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeStudentLocationActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref LocationActivityShortDescription, ref LocationActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeStudentLocationCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref LocationCourse, ref LocationCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeStudentLocationCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref LocationCourseDescription, ref LocationCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            // Same name text as for the subject, stored in the Location list.
            if (Item.IncludeStudentLocationTeacherName)
            {
                AddToArr(ref LocationTeacherName, ref LocationTeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeStudentLocationTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref LocationTeacherInitials, ref LocationTeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeStudentLocationRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref LocationRoom, ref LocationRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeStudentLocationRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref LocationRoomName, ref LocationRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeStudentLocationComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref LocationComments, ref LocationCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeStudentLocationHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref LocationHomework, ref LocationHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeStudentLocationLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref LocationLabel, ref LocationLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeStudentLocationBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref LocationBlockType, ref LocationBlockTypeCounter, Fields["BlockType"].ToString());
            }


            // Teacher template placeholders follow, gated by the IncludeStudentTeacher flags.
            if (Item.IncludeStudentTeacherActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivity, ref TeacherActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeStudentTeacherActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivityDescription, ref TeacherActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeStudentTeacherActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivityShortDescription, ref TeacherActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeStudentTeacherCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref TeacherCourse, ref TeacherCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeStudentTeacherCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref TeacherCourseDescription, ref TeacherCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            // The flag name repeats Teacher because it is the teacher template's <Teacher Name>
            // placeholder.
            if (Item.IncludeStudentTeacherTeacherName)
            {
                AddToArr(ref TeacherName, ref TeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeStudentTeacherTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref TeacherInitials, ref TeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeStudentTeacherRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref TeacherRoom, ref TeacherRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeStudentTeacherRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref TeacherRoomName, ref TeacherRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeStudentTeacherComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref TeacherComments, ref TeacherCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeStudentTeacherHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref TeacherHomework, ref TeacherHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeStudentTeacherLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref TeacherLabel, ref TeacherLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeStudentTeacherBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref TeacherBlockType, ref TeacherBlockTypeCounter, Fields["BlockType"].ToString());
            }

        }

        /// <summary>
        /// Replaces each placeholder the student templates hold with the values collected for the
        /// event, joined by ConcatStr, directly in the caller's three strings. It runs once per
        /// event after the last row's StudentAdd; a placeholder with nothing collected becomes the
        /// empty string. Replace substitutes every occurrence, so a placeholder used twice in one
        /// template is filled twice.
        /// </summary>
        public void StudentReplace(ref string SubjectStr, ref string LocationStr, ref string TeacherStr, FormatAndContent Item)
        {

            if (Item.IncludeStudentSubjectActivity)
            {
                // Tokens include their closing bracket, so replacing <Activity> leaves <Activity
                // Description> and <Activity Short Description> for the next steps; <Room> and
                // <Room Name> stay distinct for the same reason.
                SubjectStr = SubjectStr.Replace("<Activity>", ConcatStr(SubjectActivity, SubjectActivityCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectActivityDescription)
            {
                // Flags are set only for tokens present in the template, so skipping a false flag
                // never leaves a token behind.
                SubjectStr = SubjectStr.Replace("<Activity Description>", ConcatStr(SubjectActivityDescription, SubjectActivityDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectActivityShortDescription)
            {
                SubjectStr = SubjectStr.Replace("<Activity Short Description>", ConcatStr(SubjectActivityShortDescription, SubjectActivityShortDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectCourse)
            {
                SubjectStr = SubjectStr.Replace("<Course>", ConcatStr(SubjectCourse, SubjectCourseCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectCourseDescription)
            {
                SubjectStr = SubjectStr.Replace("<Course Description>", ConcatStr(SubjectCourseDescription, SubjectCourseDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectTeacherName)
            {
                // The joined names are separated by ", ", e.g. two teachers give "X Y, Z W".
                SubjectStr = SubjectStr.Replace("<Teacher Name>", ConcatStr(SubjectTeacherName, SubjectTeacherNameCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectTeacherInitials)
            {
                SubjectStr = SubjectStr.Replace("<Teacher Initials>", ConcatStr(SubjectTeacherInitials, SubjectTeacherInitialsCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectRoom)
            {
                // Replaced only with room numbers; room names need their own <Room Name> token.
                SubjectStr = SubjectStr.Replace("<Room>", ConcatStr(SubjectRoom, SubjectRoomCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectRoomName)
            {
                SubjectStr = SubjectStr.Replace("<Room Name>", ConcatStr(SubjectRoomName, SubjectRoomNameCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectComments)
            {
                SubjectStr = SubjectStr.Replace("<Comments>", ConcatStr(SubjectComments, SubjectCommentsCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectHomework)
            {
                SubjectStr = SubjectStr.Replace("<Homework>", ConcatStr(SubjectHomework, SubjectHomeworkCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectLabel)
            {
                SubjectStr = SubjectStr.Replace("<Label>", ConcatStr(SubjectLabel, SubjectLabelCounter, StringType.Subject));
            }

            if (Item.IncludeStudentSubjectBlockType)
            {
                SubjectStr = SubjectStr.Replace("<BlockType>", ConcatStr(SubjectBlockType, SubjectBlockTypeCounter, StringType.Subject));
            }


            // The location template is filled from the Location arrays, marking
            // StringType.Location.
            if (Item.IncludeStudentLocationActivity)
            {
                LocationStr = LocationStr.Replace("<Activity>", ConcatStr(LocationActivity, LocationActivityCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationActivityDescription)
            {
                LocationStr = LocationStr.Replace("<Activity Description>", ConcatStr(LocationActivityDescription, LocationActivityDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationActivityShortDescription)
            {
                LocationStr = LocationStr.Replace("<Activity Short Description>", ConcatStr(LocationActivityShortDescription, LocationActivityShortDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationCourse)
            {
                LocationStr = LocationStr.Replace("<Course>", ConcatStr(LocationCourse, LocationCourseCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationCourseDescription)
            {
                LocationStr = LocationStr.Replace("<Course Description>", ConcatStr(LocationCourseDescription, LocationCourseDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationTeacherName)
            {
                LocationStr = LocationStr.Replace("<Teacher Name>", ConcatStr(LocationTeacherName, LocationTeacherNameCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationTeacherInitials)
            {
                LocationStr = LocationStr.Replace("<Teacher Initials>", ConcatStr(LocationTeacherInitials, LocationTeacherInitialsCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationRoom)
            {
                LocationStr = LocationStr.Replace("<Room>", ConcatStr(LocationRoom, LocationRoomCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationRoomName)
            {
                LocationStr = LocationStr.Replace("<Room Name>", ConcatStr(LocationRoomName, LocationRoomNameCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationComments)
            {
                LocationStr = LocationStr.Replace("<Comments>", ConcatStr(LocationComments, LocationCommentsCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationHomework)
            {
                LocationStr = LocationStr.Replace("<Homework>", ConcatStr(LocationHomework, LocationHomeworkCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationLabel)
            {
                LocationStr = LocationStr.Replace("<Label>", ConcatStr(LocationLabel, LocationLabelCounter, StringType.Location));
            }

            if (Item.IncludeStudentLocationBlockType)
            {
                LocationStr = LocationStr.Replace("<BlockType>", ConcatStr(LocationBlockType, LocationBlockTypeCounter, StringType.Location));
            }


            // The teacher template is filled last from the Teacher arrays, marking
            // StringType.Teacher.
            if (Item.IncludeStudentTeacherActivity)
            {
                TeacherStr = TeacherStr.Replace("<Activity>", ConcatStr(TeacherActivity, TeacherActivityCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherActivityDescription)
            {
                TeacherStr = TeacherStr.Replace("<Activity Description>", ConcatStr(TeacherActivityDescription, TeacherActivityDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherActivityShortDescription)
            {
                TeacherStr = TeacherStr.Replace("<Activity Short Description>", ConcatStr(TeacherActivityShortDescription, TeacherActivityShortDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherCourse)
            {
                TeacherStr = TeacherStr.Replace("<Course>", ConcatStr(TeacherCourse, TeacherCourseCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherCourseDescription)
            {
                TeacherStr = TeacherStr.Replace("<Course Description>", ConcatStr(TeacherCourseDescription, TeacherCourseDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherTeacherName)
            {
                TeacherStr = TeacherStr.Replace("<Teacher Name>", ConcatStr(TeacherName, TeacherNameCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherTeacherInitials)
            {
                TeacherStr = TeacherStr.Replace("<Teacher Initials>", ConcatStr(TeacherInitials, TeacherInitialsCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherRoom)
            {
                TeacherStr = TeacherStr.Replace("<Room>", ConcatStr(TeacherRoom, TeacherRoomCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherRoomName)
            {
                TeacherStr = TeacherStr.Replace("<Room Name>", ConcatStr(TeacherRoomName, TeacherRoomNameCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherComments)
            {
                TeacherStr = TeacherStr.Replace("<Comments>", ConcatStr(TeacherComments, TeacherCommentsCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherHomework)
            {
                TeacherStr = TeacherStr.Replace("<Homework>", ConcatStr(TeacherHomework, TeacherHomeworkCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherLabel)
            {
                TeacherStr = TeacherStr.Replace("<Label>", ConcatStr(TeacherLabel, TeacherLabelCounter, StringType.Teacher));
            }

            if (Item.IncludeStudentTeacherBlockType)
            {
                TeacherStr = TeacherStr.Replace("<BlockType>", ConcatStr(TeacherBlockType, TeacherBlockTypeCounter, StringType.Teacher));
            }
        }

        /// <summary>
        /// Same collection as StudentAdd but gated by the IncludeEmployee flags from the employee
        /// templates; TimeTable uses it for both the Teacher and Employee object types. It writes
        /// to the same shared Subject, Location and Teacher arrays, and since ObjectType is fixed
        /// for a call, only one *Add variant runs per TimeTable call.
        /// </summary>
        public void EmployeeAdd(DataRow Fields, FormatAndContent Item)
        {
            string Fornavn = "";
            string Efternavn = "";

            if (Fields["Fornavne"] != DBNull.Value)
            {
                Fornavn = Fields["Fornavne"].ToString();
            }

            if (Fields["Efternavn"] != DBNull.Value)
            {
                Efternavn = Fields["Efternavn"].ToString();
            }

            // Each employee flag gates exactly the column its student counterpart reads, so the
            // two methods differ only in which template decided the flags.
            if (Item.IncludeEmployeeSubjectActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivity, ref SubjectActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeEmployeeSubjectActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivityDescription, ref SubjectActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeEmployeeSubjectActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivityShortDescription, ref SubjectActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeEmployeeSubjectCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref SubjectCourse, ref SubjectCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeEmployeeSubjectCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref SubjectCourseDescription, ref SubjectCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            // The name is stored even when both columns are DBNull, as a single space.
            if (Item.IncludeEmployeeSubjectTeacherName)
            {
                AddToArr(ref SubjectTeacherName, ref SubjectTeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeEmployeeSubjectTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref SubjectTeacherInitials, ref SubjectTeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            // Deduplicated across the event's rows, so an event joined to several teacher rows
            // lists each room number once.
            if (Item.IncludeEmployeeSubjectRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref SubjectRoom, ref SubjectRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeEmployeeSubjectRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref SubjectRoomName, ref SubjectRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeEmployeeSubjectComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref SubjectComments, ref SubjectCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeEmployeeSubjectHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref SubjectHomework, ref SubjectHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeEmployeeSubjectLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref SubjectLabel, ref SubjectLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeEmployeeSubjectBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref SubjectBlockType, ref SubjectBlockTypeCounter, Fields["BlockType"].ToString());
            }


            // Location placeholders for employee timetables.
            if (Item.IncludeEmployeeLocationActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref LocationActivity, ref LocationActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeEmployeeLocationActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref LocationActivityDescription, ref LocationActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeEmployeeLocationActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref LocationActivityShortDescription, ref LocationActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeEmployeeLocationCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref LocationCourse, ref LocationCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeEmployeeLocationCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref LocationCourseDescription, ref LocationCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            if (Item.IncludeEmployeeLocationTeacherName)
            {
                AddToArr(ref LocationTeacherName, ref LocationTeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeEmployeeLocationTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref LocationTeacherInitials, ref LocationTeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeEmployeeLocationRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref LocationRoom, ref LocationRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeEmployeeLocationRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref LocationRoomName, ref LocationRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeEmployeeLocationComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref LocationComments, ref LocationCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeEmployeeLocationHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref LocationHomework, ref LocationHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeEmployeeLocationLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref LocationLabel, ref LocationLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeEmployeeLocationBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref LocationBlockType, ref LocationBlockTypeCounter, Fields["BlockType"].ToString());
            }


            // Teacher template placeholders for employee timetables.
            if (Item.IncludeEmployeeTeacherActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivity, ref TeacherActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeEmployeeTeacherActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivityDescription, ref TeacherActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeEmployeeTeacherActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivityShortDescription, ref TeacherActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeEmployeeTeacherCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref TeacherCourse, ref TeacherCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeEmployeeTeacherCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref TeacherCourseDescription, ref TeacherCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            if (Item.IncludeEmployeeTeacherTeacherName)
            {
                AddToArr(ref TeacherName, ref TeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeEmployeeTeacherTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref TeacherInitials, ref TeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeEmployeeTeacherRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref TeacherRoom, ref TeacherRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeEmployeeTeacherRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref TeacherRoomName, ref TeacherRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeEmployeeTeacherComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref TeacherComments, ref TeacherCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeEmployeeTeacherHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref TeacherHomework, ref TeacherHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeEmployeeTeacherLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref TeacherLabel, ref TeacherLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeEmployeeTeacherBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref TeacherBlockType, ref TeacherBlockTypeCounter, Fields["BlockType"].ToString());
            }

        }

        /// <summary>
        /// Counterpart of EmployeeAdd: fills the employee templates' placeholders from the arrays
        /// EmployeeAdd filled, using the same IncludeEmployee flags so that every list read was
        /// also collected.
        /// </summary>
        public void EmployeeReplace(ref string SubjectStr, ref string LocationStr, ref string TeacherStr, FormatAndContent Item)
        {

            if (Item.IncludeEmployeeSubjectActivity)
            {
                // Replacement order matches the order used by the other *Replace methods:
                // activity, descriptions, course, teacher, room, comments, homework, label, block
                // type.
                SubjectStr = SubjectStr.Replace("<Activity>", ConcatStr(SubjectActivity, SubjectActivityCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectActivityDescription)
            {
                SubjectStr = SubjectStr.Replace("<Activity Description>", ConcatStr(SubjectActivityDescription, SubjectActivityDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectActivityShortDescription)
            {
                SubjectStr = SubjectStr.Replace("<Activity Short Description>", ConcatStr(SubjectActivityShortDescription, SubjectActivityShortDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectCourse)
            {
                SubjectStr = SubjectStr.Replace("<Course>", ConcatStr(SubjectCourse, SubjectCourseCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectCourseDescription)
            {
                SubjectStr = SubjectStr.Replace("<Course Description>", ConcatStr(SubjectCourseDescription, SubjectCourseDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectTeacherName)
            {
                SubjectStr = SubjectStr.Replace("<Teacher Name>", ConcatStr(SubjectTeacherName, SubjectTeacherNameCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectTeacherInitials)
            {
                SubjectStr = SubjectStr.Replace("<Teacher Initials>", ConcatStr(SubjectTeacherInitials, SubjectTeacherInitialsCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectRoom)
            {
                SubjectStr = SubjectStr.Replace("<Room>", ConcatStr(SubjectRoom, SubjectRoomCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectRoomName)
            {
                SubjectStr = SubjectStr.Replace("<Room Name>", ConcatStr(SubjectRoomName, SubjectRoomNameCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectComments)
            {
                SubjectStr = SubjectStr.Replace("<Comments>", ConcatStr(SubjectComments, SubjectCommentsCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectHomework)
            {
                SubjectStr = SubjectStr.Replace("<Homework>", ConcatStr(SubjectHomework, SubjectHomeworkCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectLabel)
            {
                SubjectStr = SubjectStr.Replace("<Label>", ConcatStr(SubjectLabel, SubjectLabelCounter, StringType.Subject));
            }

            if (Item.IncludeEmployeeSubjectBlockType)
            {
                SubjectStr = SubjectStr.Replace("<BlockType>", ConcatStr(SubjectBlockType, SubjectBlockTypeCounter, StringType.Subject));
            }


            // The location template copy is edited in place through the ref parameter.
            if (Item.IncludeEmployeeLocationActivity)
            {
                LocationStr = LocationStr.Replace("<Activity>", ConcatStr(LocationActivity, LocationActivityCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationActivityDescription)
            {
                LocationStr = LocationStr.Replace("<Activity Description>", ConcatStr(LocationActivityDescription, LocationActivityDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationActivityShortDescription)
            {
                LocationStr = LocationStr.Replace("<Activity Short Description>", ConcatStr(LocationActivityShortDescription, LocationActivityShortDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationCourse)
            {
                LocationStr = LocationStr.Replace("<Course>", ConcatStr(LocationCourse, LocationCourseCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationCourseDescription)
            {
                LocationStr = LocationStr.Replace("<Course Description>", ConcatStr(LocationCourseDescription, LocationCourseDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationTeacherName)
            {
                LocationStr = LocationStr.Replace("<Teacher Name>", ConcatStr(LocationTeacherName, LocationTeacherNameCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationTeacherInitials)
            {
                LocationStr = LocationStr.Replace("<Teacher Initials>", ConcatStr(LocationTeacherInitials, LocationTeacherInitialsCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationRoom)
            {
                LocationStr = LocationStr.Replace("<Room>", ConcatStr(LocationRoom, LocationRoomCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationRoomName)
            {
                LocationStr = LocationStr.Replace("<Room Name>", ConcatStr(LocationRoomName, LocationRoomNameCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationComments)
            {
                LocationStr = LocationStr.Replace("<Comments>", ConcatStr(LocationComments, LocationCommentsCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationHomework)
            {
                LocationStr = LocationStr.Replace("<Homework>", ConcatStr(LocationHomework, LocationHomeworkCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationLabel)
            {
                LocationStr = LocationStr.Replace("<Label>", ConcatStr(LocationLabel, LocationLabelCounter, StringType.Location));
            }

            if (Item.IncludeEmployeeLocationBlockType)
            {
                LocationStr = LocationStr.Replace("<BlockType>", ConcatStr(LocationBlockType, LocationBlockTypeCounter, StringType.Location));
            }


            // The teacher template copy is edited last.
            if (Item.IncludeEmployeeTeacherActivity)
            {
                TeacherStr = TeacherStr.Replace("<Activity>", ConcatStr(TeacherActivity, TeacherActivityCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherActivityDescription)
            {
                TeacherStr = TeacherStr.Replace("<Activity Description>", ConcatStr(TeacherActivityDescription, TeacherActivityDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherActivityShortDescription)
            {
                TeacherStr = TeacherStr.Replace("<Activity Short Description>", ConcatStr(TeacherActivityShortDescription, TeacherActivityShortDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherCourse)
            {
                TeacherStr = TeacherStr.Replace("<Course>", ConcatStr(TeacherCourse, TeacherCourseCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherCourseDescription)
            {
                TeacherStr = TeacherStr.Replace("<Course Description>", ConcatStr(TeacherCourseDescription, TeacherCourseDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherTeacherName)
            {
                TeacherStr = TeacherStr.Replace("<Teacher Name>", ConcatStr(TeacherName, TeacherNameCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherTeacherInitials)
            {
                TeacherStr = TeacherStr.Replace("<Teacher Initials>", ConcatStr(TeacherInitials, TeacherInitialsCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherRoom)
            {
                TeacherStr = TeacherStr.Replace("<Room>", ConcatStr(TeacherRoom, TeacherRoomCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherRoomName)
            {
                TeacherStr = TeacherStr.Replace("<Room Name>", ConcatStr(TeacherRoomName, TeacherRoomNameCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherComments)
            {
                TeacherStr = TeacherStr.Replace("<Comments>", ConcatStr(TeacherComments, TeacherCommentsCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherHomework)
            {
                TeacherStr = TeacherStr.Replace("<Homework>", ConcatStr(TeacherHomework, TeacherHomeworkCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherLabel)
            {
                TeacherStr = TeacherStr.Replace("<Label>", ConcatStr(TeacherLabel, TeacherLabelCounter, StringType.Teacher));
            }

            if (Item.IncludeEmployeeTeacherBlockType)
            {
                TeacherStr = TeacherStr.Replace("<BlockType>", ConcatStr(TeacherBlockType, TeacherBlockTypeCounter, StringType.Teacher));
            }
        }

        /// <summary>
        /// Room timetable variant of the collection step, gated by the IncludeRoom flags from the
        /// room templates.
        /// </summary>
        public void RoomAdd(DataRow Fields, FormatAndContent Item)
        {
            string Fornavn = "";
            string Efternavn = "";

            if (Fields["Fornavne"] != DBNull.Value)
            {
                Fornavn = Fields["Fornavne"].ToString();
            }

            if (Fields["Efternavn"] != DBNull.Value)
            {
                Efternavn = Fields["Efternavn"].ToString();
            }

            // Room timetables read the same columns as the other variants; only the gating flags
            // differ.
            if (Item.IncludeRoomSubjectActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivity, ref SubjectActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeRoomSubjectActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivityDescription, ref SubjectActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeRoomSubjectActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivityShortDescription, ref SubjectActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeRoomSubjectCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref SubjectCourse, ref SubjectCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeRoomSubjectCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref SubjectCourseDescription, ref SubjectCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            if (Item.IncludeRoomSubjectTeacherName)
            {
                AddToArr(ref SubjectTeacherName, ref SubjectTeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeRoomSubjectTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref SubjectTeacherInitials, ref SubjectTeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            // Even for room timetables the room number is a placeholder value, so a template can
            // show it.
            if (Item.IncludeRoomSubjectRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref SubjectRoom, ref SubjectRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeRoomSubjectRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref SubjectRoomName, ref SubjectRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeRoomSubjectComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref SubjectComments, ref SubjectCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeRoomSubjectHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref SubjectHomework, ref SubjectHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeRoomSubjectLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref SubjectLabel, ref SubjectLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeRoomSubjectBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref SubjectBlockType, ref SubjectBlockTypeCounter, Fields["BlockType"].ToString());
            }


            // Location placeholders for room timetables.
            if (Item.IncludeRoomLocationActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref LocationActivity, ref LocationActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeRoomLocationActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref LocationActivityDescription, ref LocationActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeRoomLocationActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref LocationActivityShortDescription, ref LocationActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeRoomLocationCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref LocationCourse, ref LocationCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeRoomLocationCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref LocationCourseDescription, ref LocationCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            if (Item.IncludeRoomLocationTeacherName)
            {
                AddToArr(ref LocationTeacherName, ref LocationTeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeRoomLocationTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref LocationTeacherInitials, ref LocationTeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeRoomLocationRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref LocationRoom, ref LocationRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeRoomLocationRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref LocationRoomName, ref LocationRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeRoomLocationComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref LocationComments, ref LocationCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeRoomLocationHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref LocationHomework, ref LocationHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeRoomLocationLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref LocationLabel, ref LocationLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeRoomLocationBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref LocationBlockType, ref LocationBlockTypeCounter, Fields["BlockType"].ToString());
            }


            // Teacher template placeholders for room timetables.
            if (Item.IncludeRoomTeacherActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivity, ref TeacherActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeRoomTeacherActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivityDescription, ref TeacherActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeRoomTeacherActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivityShortDescription, ref TeacherActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeRoomTeacherCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref TeacherCourse, ref TeacherCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeRoomTeacherCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref TeacherCourseDescription, ref TeacherCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            if (Item.IncludeRoomTeacherTeacherName)
            {
                AddToArr(ref TeacherName, ref TeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeRoomTeacherTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref TeacherInitials, ref TeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeRoomTeacherRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref TeacherRoom, ref TeacherRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeRoomTeacherRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref TeacherRoomName, ref TeacherRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeRoomTeacherComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref TeacherComments, ref TeacherCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeRoomTeacherHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref TeacherHomework, ref TeacherHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeRoomTeacherLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref TeacherLabel, ref TeacherLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeRoomTeacherBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref TeacherBlockType, ref TeacherBlockTypeCounter, Fields["BlockType"].ToString());
            }

        }

        /// <summary>
        /// Counterpart of RoomAdd, filling the room templates from the shared arrays.
        /// </summary>
        public void RoomReplace(ref string SubjectStr, ref string LocationStr, ref string TeacherStr, FormatAndContent Item)
        {

            if (Item.IncludeRoomSubjectActivity)
            {
                // Each replacement uses the counter of its own list, so an empty list yields the
                // empty string.
                SubjectStr = SubjectStr.Replace("<Activity>", ConcatStr(SubjectActivity, SubjectActivityCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectActivityDescription)
            {
                SubjectStr = SubjectStr.Replace("<Activity Description>", ConcatStr(SubjectActivityDescription, SubjectActivityDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectActivityShortDescription)
            {
                SubjectStr = SubjectStr.Replace("<Activity Short Description>", ConcatStr(SubjectActivityShortDescription, SubjectActivityShortDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectCourse)
            {
                SubjectStr = SubjectStr.Replace("<Course>", ConcatStr(SubjectCourse, SubjectCourseCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectCourseDescription)
            {
                SubjectStr = SubjectStr.Replace("<Course Description>", ConcatStr(SubjectCourseDescription, SubjectCourseDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectTeacherName)
            {
                SubjectStr = SubjectStr.Replace("<Teacher Name>", ConcatStr(SubjectTeacherName, SubjectTeacherNameCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectTeacherInitials)
            {
                SubjectStr = SubjectStr.Replace("<Teacher Initials>", ConcatStr(SubjectTeacherInitials, SubjectTeacherInitialsCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectRoom)
            {
                SubjectStr = SubjectStr.Replace("<Room>", ConcatStr(SubjectRoom, SubjectRoomCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectRoomName)
            {
                SubjectStr = SubjectStr.Replace("<Room Name>", ConcatStr(SubjectRoomName, SubjectRoomNameCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectComments)
            {
                SubjectStr = SubjectStr.Replace("<Comments>", ConcatStr(SubjectComments, SubjectCommentsCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectHomework)
            {
                SubjectStr = SubjectStr.Replace("<Homework>", ConcatStr(SubjectHomework, SubjectHomeworkCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectLabel)
            {
                SubjectStr = SubjectStr.Replace("<Label>", ConcatStr(SubjectLabel, SubjectLabelCounter, StringType.Subject));
            }

            if (Item.IncludeRoomSubjectBlockType)
            {
                SubjectStr = SubjectStr.Replace("<BlockType>", ConcatStr(SubjectBlockType, SubjectBlockTypeCounter, StringType.Subject));
            }


            // Location template for room timetables.
            if (Item.IncludeRoomLocationActivity)
            {
                LocationStr = LocationStr.Replace("<Activity>", ConcatStr(LocationActivity, LocationActivityCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationActivityDescription)
            {
                LocationStr = LocationStr.Replace("<Activity Description>", ConcatStr(LocationActivityDescription, LocationActivityDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationActivityShortDescription)
            {
                LocationStr = LocationStr.Replace("<Activity Short Description>", ConcatStr(LocationActivityShortDescription, LocationActivityShortDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationCourse)
            {
                LocationStr = LocationStr.Replace("<Course>", ConcatStr(LocationCourse, LocationCourseCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationCourseDescription)
            {
                LocationStr = LocationStr.Replace("<Course Description>", ConcatStr(LocationCourseDescription, LocationCourseDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationTeacherName)
            {
                LocationStr = LocationStr.Replace("<Teacher Name>", ConcatStr(LocationTeacherName, LocationTeacherNameCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationTeacherInitials)
            {
                LocationStr = LocationStr.Replace("<Teacher Initials>", ConcatStr(LocationTeacherInitials, LocationTeacherInitialsCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationRoom)
            {
                LocationStr = LocationStr.Replace("<Room>", ConcatStr(LocationRoom, LocationRoomCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationRoomName)
            {
                LocationStr = LocationStr.Replace("<Room Name>", ConcatStr(LocationRoomName, LocationRoomNameCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationComments)
            {
                LocationStr = LocationStr.Replace("<Comments>", ConcatStr(LocationComments, LocationCommentsCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationHomework)
            {
                LocationStr = LocationStr.Replace("<Homework>", ConcatStr(LocationHomework, LocationHomeworkCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationLabel)
            {
                LocationStr = LocationStr.Replace("<Label>", ConcatStr(LocationLabel, LocationLabelCounter, StringType.Location));
            }

            if (Item.IncludeRoomLocationBlockType)
            {
                LocationStr = LocationStr.Replace("<BlockType>", ConcatStr(LocationBlockType, LocationBlockTypeCounter, StringType.Location));
            }


            // Teacher template for room timetables.
            if (Item.IncludeRoomTeacherActivity)
            {
                TeacherStr = TeacherStr.Replace("<Activity>", ConcatStr(TeacherActivity, TeacherActivityCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherActivityDescription)
            {
                TeacherStr = TeacherStr.Replace("<Activity Description>", ConcatStr(TeacherActivityDescription, TeacherActivityDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherActivityShortDescription)
            {
                TeacherStr = TeacherStr.Replace("<Activity Short Description>", ConcatStr(TeacherActivityShortDescription, TeacherActivityShortDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherCourse)
            {
                TeacherStr = TeacherStr.Replace("<Course>", ConcatStr(TeacherCourse, TeacherCourseCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherCourseDescription)
            {
                TeacherStr = TeacherStr.Replace("<Course Description>", ConcatStr(TeacherCourseDescription, TeacherCourseDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherTeacherName)
            {
                TeacherStr = TeacherStr.Replace("<Teacher Name>", ConcatStr(TeacherName, TeacherNameCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherTeacherInitials)
            {
                TeacherStr = TeacherStr.Replace("<Teacher Initials>", ConcatStr(TeacherInitials, TeacherInitialsCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherRoom)
            {
                TeacherStr = TeacherStr.Replace("<Room>", ConcatStr(TeacherRoom, TeacherRoomCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherRoomName)
            {
                TeacherStr = TeacherStr.Replace("<Room Name>", ConcatStr(TeacherRoomName, TeacherRoomNameCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherComments)
            {
                TeacherStr = TeacherStr.Replace("<Comments>", ConcatStr(TeacherComments, TeacherCommentsCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherHomework)
            {
                TeacherStr = TeacherStr.Replace("<Homework>", ConcatStr(TeacherHomework, TeacherHomeworkCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherLabel)
            {
                TeacherStr = TeacherStr.Replace("<Label>", ConcatStr(TeacherLabel, TeacherLabelCounter, StringType.Teacher));
            }

            if (Item.IncludeRoomTeacherBlockType)
            {
                TeacherStr = TeacherStr.Replace("<BlockType>", ConcatStr(TeacherBlockType, TeacherBlockTypeCounter, StringType.Teacher));
            }

            
        }

        /// <summary>
        /// Collection step for the Activity and Lecture object types, gated by the IncludeActivity
        /// flags. It fills the Subject, Location and Teacher arrays, not the Activity arrays.
        /// </summary>
        public void ActivityAdd(DataRow Fields, FormatAndContent Item)
        {
            string Fornavn = "";
            string Efternavn = "";

            if (Fields["Fornavne"] != DBNull.Value)
            {
                Fornavn = Fields["Fornavne"].ToString();
            }

            if (Fields["Efternavn"] != DBNull.Value)
            {
                Efternavn = Fields["Efternavn"].ToString();
            }

            // Activity timetables still read ActivityDisplayName for <Activity>, like every other
            // variant.
            if (Item.IncludeActivitySubjectActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivity, ref SubjectActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeActivitySubjectActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivityDescription, ref SubjectActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeActivitySubjectActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref SubjectActivityShortDescription, ref SubjectActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeActivitySubjectCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref SubjectCourse, ref SubjectCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeActivitySubjectCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref SubjectCourseDescription, ref SubjectCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            // Names are joined with a space, as in the other variants.
            if (Item.IncludeActivitySubjectTeacherName)
            {
                AddToArr(ref SubjectTeacherName, ref SubjectTeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeActivitySubjectTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref SubjectTeacherInitials, ref SubjectTeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeActivitySubjectRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref SubjectRoom, ref SubjectRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeActivitySubjectRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref SubjectRoomName, ref SubjectRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeActivitySubjectComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref SubjectComments, ref SubjectCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeActivitySubjectHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref SubjectHomework, ref SubjectHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeActivitySubjectLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref SubjectLabel, ref SubjectLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeActivitySubjectBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref SubjectBlockType, ref SubjectBlockTypeCounter, Fields["BlockType"].ToString());
            }


            // Location placeholders for activity timetables.
            if (Item.IncludeActivityLocationActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref LocationActivity, ref LocationActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeActivityLocationActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref LocationActivityDescription, ref LocationActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeActivityLocationActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref LocationActivityShortDescription, ref LocationActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeActivityLocationCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref LocationCourse, ref LocationCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeActivityLocationCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref LocationCourseDescription, ref LocationCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            if (Item.IncludeActivityLocationTeacherName)
            {
                AddToArr(ref LocationTeacherName, ref LocationTeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeActivityLocationTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref LocationTeacherInitials, ref LocationTeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeActivityLocationRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref LocationRoom, ref LocationRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeActivityLocationRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref LocationRoomName, ref LocationRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeActivityLocationComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref LocationComments, ref LocationCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeActivityLocationHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref LocationHomework, ref LocationHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeActivityLocationLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref LocationLabel, ref LocationLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeActivityLocationBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref LocationBlockType, ref LocationBlockTypeCounter, Fields["BlockType"].ToString());
            }


            // Teacher template placeholders for activity timetables.
            if (Item.IncludeActivityTeacherActivity && Fields["ActivityDisplayName"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivity, ref TeacherActivityCounter, Fields["ActivityDisplayName"].ToString());
            }

            if (Item.IncludeActivityTeacherActivityDescription && Fields["ActivityDescription"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivityDescription, ref TeacherActivityDescriptionCounter, Fields["ActivityDescription"].ToString());
            }

            if (Item.IncludeActivityTeacherActivityShortDescription && Fields["ActivityShortDescription"] != DBNull.Value)
            {
                AddToArr(ref TeacherActivityShortDescription, ref TeacherActivityShortDescriptionCounter, Fields["ActivityShortDescription"].ToString());
            }

            if (Item.IncludeActivityTeacherCourse && Fields["Description"] != DBNull.Value)
            {
                AddToArr(ref TeacherCourse, ref TeacherCourseCounter, Fields["Description"].ToString());
            }

            if (Item.IncludeActivityTeacherCourseDescription && Fields["DescriptionShort"] != DBNull.Value)
            {
                AddToArr(ref TeacherCourseDescription, ref TeacherCourseDescriptionCounter, Fields["DescriptionShort"].ToString());
            }

            if (Item.IncludeActivityTeacherTeacherName)
            {
                AddToArr(ref TeacherName, ref TeacherNameCounter, (Fornavn + " " + Efternavn));
            }

            if (Item.IncludeActivityTeacherTeacherInitials && Fields["Initialer"] != DBNull.Value)
            {
                AddToArr(ref TeacherInitials, ref TeacherInitialsCounter, Fields["Initialer"].ToString());
            }

            if (Item.IncludeActivityTeacherRoom && Fields["RoomNumber"] != DBNull.Value)
            {
                AddToArr(ref TeacherRoom, ref TeacherRoomCounter, Fields["RoomNumber"].ToString());
            }

            if (Item.IncludeActivityTeacherRoomName && Fields["RoomName"] != DBNull.Value)
            {
                AddToArr(ref TeacherRoomName, ref TeacherRoomNameCounter, Fields["RoomName"].ToString());
            }

            if (Item.IncludeActivityTeacherComments && Fields["Comments"] != DBNull.Value)
            {
                AddToArr(ref TeacherComments, ref TeacherCommentsCounter, Fields["Comments"].ToString());
            }

            if (Item.IncludeActivityTeacherHomework && Fields["Homework"] != DBNull.Value)
            {
                AddToArr(ref TeacherHomework, ref TeacherHomeworkCounter, Fields["Homework"].ToString());
            }

            if (Item.IncludeActivityTeacherLabel && Fields["Label"] != DBNull.Value)
            {
                AddToArr(ref TeacherLabel, ref TeacherLabelCounter, Fields["Label"].ToString());
            }

            if (Item.IncludeActivityTeacherBlockType && Fields["BlockType"] != DBNull.Value)
            {
                AddToArr(ref TeacherBlockType, ref TeacherBlockTypeCounter, Fields["BlockType"].ToString());
            }

        }

        /// <summary>
        /// Counterpart of ActivityAdd, used for both Activity and Lecture object types.
        /// </summary>
        public void ActivityReplace(ref string SubjectStr, ref string LocationStr, ref string TeacherStr, FormatAndContent Item)
        {

            if (Item.IncludeActivitySubjectActivity)
            {
                // Substitution reads the Subject arrays, where ActivityAdd stored its values.
                SubjectStr = SubjectStr.Replace("<Activity>", ConcatStr(SubjectActivity, SubjectActivityCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectActivityDescription)
            {
                SubjectStr = SubjectStr.Replace("<Activity Description>", ConcatStr(SubjectActivityDescription, SubjectActivityDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectActivityShortDescription)
            {
                SubjectStr = SubjectStr.Replace("<Activity Short Description>", ConcatStr(SubjectActivityShortDescription, SubjectActivityShortDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectCourse)
            {
                SubjectStr = SubjectStr.Replace("<Course>", ConcatStr(SubjectCourse, SubjectCourseCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectCourseDescription)
            {
                SubjectStr = SubjectStr.Replace("<Course Description>", ConcatStr(SubjectCourseDescription, SubjectCourseDescriptionCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectTeacherName)
            {
                SubjectStr = SubjectStr.Replace("<Teacher Name>", ConcatStr(SubjectTeacherName, SubjectTeacherNameCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectTeacherInitials)
            {
                SubjectStr = SubjectStr.Replace("<Teacher Initials>", ConcatStr(SubjectTeacherInitials, SubjectTeacherInitialsCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectRoom)
            {
                SubjectStr = SubjectStr.Replace("<Room>", ConcatStr(SubjectRoom, SubjectRoomCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectRoomName)
            {
                SubjectStr = SubjectStr.Replace("<Room Name>", ConcatStr(SubjectRoomName, SubjectRoomNameCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectComments)
            {
                SubjectStr = SubjectStr.Replace("<Comments>", ConcatStr(SubjectComments, SubjectCommentsCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectHomework)
            {
                SubjectStr = SubjectStr.Replace("<Homework>", ConcatStr(SubjectHomework, SubjectHomeworkCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectLabel)
            {
                SubjectStr = SubjectStr.Replace("<Label>", ConcatStr(SubjectLabel, SubjectLabelCounter, StringType.Subject));
            }

            if (Item.IncludeActivitySubjectBlockType)
            {
                SubjectStr = SubjectStr.Replace("<BlockType>", ConcatStr(SubjectBlockType, SubjectBlockTypeCounter, StringType.Subject));
            }


            // Location template for activity timetables.
            if (Item.IncludeActivityLocationActivity)
            {
                LocationStr = LocationStr.Replace("<Activity>", ConcatStr(LocationActivity, LocationActivityCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationActivityDescription)
            {
                LocationStr = LocationStr.Replace("<Activity Description>", ConcatStr(LocationActivityDescription, LocationActivityDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationActivityShortDescription)
            {
                LocationStr = LocationStr.Replace("<Activity Short Description>", ConcatStr(LocationActivityShortDescription, LocationActivityShortDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationCourse)
            {
                LocationStr = LocationStr.Replace("<Course>", ConcatStr(LocationCourse, LocationCourseCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationCourseDescription)
            {
                LocationStr = LocationStr.Replace("<Course Description>", ConcatStr(LocationCourseDescription, LocationCourseDescriptionCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationTeacherName)
            {
                LocationStr = LocationStr.Replace("<Teacher Name>", ConcatStr(LocationTeacherName, LocationTeacherNameCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationTeacherInitials)
            {
                LocationStr = LocationStr.Replace("<Teacher Initials>", ConcatStr(LocationTeacherInitials, LocationTeacherInitialsCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationRoom)
            {
                LocationStr = LocationStr.Replace("<Room>", ConcatStr(LocationRoom, LocationRoomCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationRoomName)
            {
                LocationStr = LocationStr.Replace("<Room Name>", ConcatStr(LocationRoomName, LocationRoomNameCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationComments)
            {
                LocationStr = LocationStr.Replace("<Comments>", ConcatStr(LocationComments, LocationCommentsCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationHomework)
            {
                LocationStr = LocationStr.Replace("<Homework>", ConcatStr(LocationHomework, LocationHomeworkCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationLabel)
            {
                LocationStr = LocationStr.Replace("<Label>", ConcatStr(LocationLabel, LocationLabelCounter, StringType.Location));
            }

            if (Item.IncludeActivityLocationBlockType)
            {
                LocationStr = LocationStr.Replace("<BlockType>", ConcatStr(LocationBlockType, LocationBlockTypeCounter, StringType.Location));
            }


            // Teacher template for activity timetables.
            if (Item.IncludeActivityTeacherActivity)
            {
                TeacherStr = TeacherStr.Replace("<Activity>", ConcatStr(TeacherActivity, TeacherActivityCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherActivityDescription)
            {
                TeacherStr = TeacherStr.Replace("<Activity Description>", ConcatStr(TeacherActivityDescription, TeacherActivityDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherActivityShortDescription)
            {
                TeacherStr = TeacherStr.Replace("<Activity Short Description>", ConcatStr(TeacherActivityShortDescription, TeacherActivityShortDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherCourse)
            {
                TeacherStr = TeacherStr.Replace("<Course>", ConcatStr(TeacherCourse, TeacherCourseCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherCourseDescription)
            {
                TeacherStr = TeacherStr.Replace("<Course Description>", ConcatStr(TeacherCourseDescription, TeacherCourseDescriptionCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherTeacherName)
            {
                TeacherStr = TeacherStr.Replace("<Teacher Name>", ConcatStr(TeacherName, TeacherNameCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherTeacherInitials)
            {
                TeacherStr = TeacherStr.Replace("<Teacher Initials>", ConcatStr(TeacherInitials, TeacherInitialsCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherRoom)
            {
                TeacherStr = TeacherStr.Replace("<Room>", ConcatStr(TeacherRoom, TeacherRoomCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherRoomName)
            {
                TeacherStr = TeacherStr.Replace("<Room Name>", ConcatStr(TeacherRoomName, TeacherRoomNameCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherComments)
            {
                TeacherStr = TeacherStr.Replace("<Comments>", ConcatStr(TeacherComments, TeacherCommentsCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherHomework)
            {
                TeacherStr = TeacherStr.Replace("<Homework>", ConcatStr(TeacherHomework, TeacherHomeworkCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherLabel)
            {
                TeacherStr = TeacherStr.Replace("<Label>", ConcatStr(TeacherLabel, TeacherLabelCounter, StringType.Teacher));
            }

            if (Item.IncludeActivityTeacherBlockType)
            {
                TeacherStr = TeacherStr.Replace("<BlockType>", ConcatStr(TeacherBlockType, TeacherBlockTypeCounter, StringType.Teacher));
            }

            
        }

        /// <summary>
        /// Sets each IncludeEmployeeSubject flag whose placeholder occurs in Item.EmployeeSubject.
        /// IndexOf returns -1 when the token is absent, so adding 1 and comparing with 0 is a
        /// containment test in which a token at position 0 still counts. Flags are only set to true
        /// here, never cleared, and the method always returns true.
        /// </summary>
        public static bool SetEmployeeSubjectBooleans(FormatAndContent Item)
        {
            // For "<Course> in <Room>" IndexOf("<Activity>") is -1, and -1 + 1 = 0 leaves the flag
            // alone; IndexOf("<Course>") is 0, and 0 + 1 = 1 sets IncludeEmployeeSubjectCourse.
            if ((Item.EmployeeSubject.IndexOf("<Activity>") + 1) != 0) { Item.IncludeEmployeeSubjectActivity = true; }

            if ((Item.EmployeeSubject.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeEmployeeSubjectActivityDescription = true; }

            if ((Item.EmployeeSubject.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeEmployeeSubjectActivityShortDescription = true; }

            if ((Item.EmployeeSubject.IndexOf("<Course>") + 1) != 0) { Item.IncludeEmployeeSubjectCourse = true; }

            // <Course Description> and <Course> are tested independently; a template with only
            // <Course Description> contains "<Course" but not "<Course>", so only the description
            // flag is set.
            if ((Item.EmployeeSubject.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeEmployeeSubjectCourseDescription = true; }

            if ((Item.EmployeeSubject.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeEmployeeSubjectTeacherName = true; }

            if ((Item.EmployeeSubject.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeEmployeeSubjectTeacherInitials = true; }

            if ((Item.EmployeeSubject.IndexOf("<Room>") + 1) != 0) { Item.IncludeEmployeeSubjectRoom = true; }

            // Likewise "<Room Name>" does not contain "<Room>", because the closing bracket
            // differs in position, so the two room flags are independent.
            if ((Item.EmployeeSubject.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeEmployeeSubjectRoomName = true; }

            if ((Item.EmployeeSubject.IndexOf("<Comments>") + 1) != 0) { Item.IncludeEmployeeSubjectComments = true; }

            if ((Item.EmployeeSubject.IndexOf("<Homework>") + 1) != 0) { Item.IncludeEmployeeSubjectHomework = true; }

            if ((Item.EmployeeSubject.IndexOf("<Label>") + 1) != 0) { Item.IncludeEmployeeSubjectLabel = true; }

            if ((Item.EmployeeSubject.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeEmployeeSubjectBlockType = true; }

            // The constant result keeps SetSchemaBooleans going through every setter.
            return true;
        }

        /// <summary>
        /// Same containment tests against Item.EmployeeLocation, setting the
        /// IncludeEmployeeLocation flags.
        /// </summary>
        public static bool SetEmployeeLocationBooleans(FormatAndContent Item)
        {
            // Templates loaded by LoadFormatAndContentSettings come from ToString on the column,
            // which gives the empty string for DBNull, so an empty template sets no flag.
            if ((Item.EmployeeLocation.IndexOf("<Activity>") + 1) != 0) { Item.IncludeEmployeeLocationActivity = true; }

            if ((Item.EmployeeLocation.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeEmployeeLocationActivityDescription = true; }

            if ((Item.EmployeeLocation.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeEmployeeLocationActivityShortDescription = true; }

            if ((Item.EmployeeLocation.IndexOf("<Course>") + 1) != 0) { Item.IncludeEmployeeLocationCourse = true; }

            if ((Item.EmployeeLocation.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeEmployeeLocationCourseDescription = true; }

            if ((Item.EmployeeLocation.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeEmployeeLocationTeacherName = true; }

            if ((Item.EmployeeLocation.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeEmployeeLocationTeacherInitials = true; }

            if ((Item.EmployeeLocation.IndexOf("<Room>") + 1) != 0) { Item.IncludeEmployeeLocationRoom = true; }

            if ((Item.EmployeeLocation.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeEmployeeLocationRoomName = true; }

            if ((Item.EmployeeLocation.IndexOf("<Comments>") + 1) != 0) { Item.IncludeEmployeeLocationComments = true; }

            if ((Item.EmployeeLocation.IndexOf("<Homework>") + 1) != 0) { Item.IncludeEmployeeLocationHomework = true; }

            if ((Item.EmployeeLocation.IndexOf("<Label>") + 1) != 0) { Item.IncludeEmployeeLocationLabel = true; }

            if ((Item.EmployeeLocation.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeEmployeeLocationBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.EmployeeTeacher, setting the IncludeEmployeeTeacher flags.
        /// </summary>
        public static bool SetEmployeeTeacherBooleans(FormatAndContent Item)
        {
            // A token in the employee teacher template makes EmployeeAdd collect that column into
            // the Teacher arrays.
            if ((Item.EmployeeTeacher.IndexOf("<Activity>") + 1) != 0) { Item.IncludeEmployeeTeacherActivity = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeEmployeeTeacherActivityDescription = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeEmployeeTeacherActivityShortDescription = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Course>") + 1) != 0) { Item.IncludeEmployeeTeacherCourse = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeEmployeeTeacherCourseDescription = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeEmployeeTeacherTeacherName = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeEmployeeTeacherTeacherInitials = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Room>") + 1) != 0) { Item.IncludeEmployeeTeacherRoom = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeEmployeeTeacherRoomName = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Comments>") + 1) != 0) { Item.IncludeEmployeeTeacherComments = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Homework>") + 1) != 0) { Item.IncludeEmployeeTeacherHomework = true; }

            if ((Item.EmployeeTeacher.IndexOf("<Label>") + 1) != 0) { Item.IncludeEmployeeTeacherLabel = true; }

            if ((Item.EmployeeTeacher.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeEmployeeTeacherBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.StudentSubject, setting the IncludeStudentSubject flags used by
        /// StudentAdd and StudentReplace.
        /// </summary>
        public static bool SetStudentSubjectBooleans(FormatAndContent Item)
        {
            // Case matters for the token text: "<activity>" written in lowercase is not found and
            // stays in the template as typed.
            if ((Item.StudentSubject.IndexOf("<Activity>") + 1) != 0) { Item.IncludeStudentSubjectActivity = true; }

            if ((Item.StudentSubject.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeStudentSubjectActivityDescription = true; }

            if ((Item.StudentSubject.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeStudentSubjectActivityShortDescription = true; }

            if ((Item.StudentSubject.IndexOf("<Course>") + 1) != 0) { Item.IncludeStudentSubjectCourse = true; }

            if ((Item.StudentSubject.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeStudentSubjectCourseDescription = true; }

            if ((Item.StudentSubject.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeStudentSubjectTeacherName = true; }

            if ((Item.StudentSubject.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeStudentSubjectTeacherInitials = true; }

            if ((Item.StudentSubject.IndexOf("<Room>") + 1) != 0) { Item.IncludeStudentSubjectRoom = true; }

            if ((Item.StudentSubject.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeStudentSubjectRoomName = true; }

            if ((Item.StudentSubject.IndexOf("<Comments>") + 1) != 0) { Item.IncludeStudentSubjectComments = true; }

            if ((Item.StudentSubject.IndexOf("<Homework>") + 1) != 0) { Item.IncludeStudentSubjectHomework = true; }

            if ((Item.StudentSubject.IndexOf("<Label>") + 1) != 0) { Item.IncludeStudentSubjectLabel = true; }

            if ((Item.StudentSubject.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeStudentSubjectBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.StudentLocation for the IncludeStudentLocation flags.
        /// </summary>
        public static bool SetStudentLocationBooleans(FormatAndContent Item)
        {
            if ((Item.StudentLocation.IndexOf("<Activity>") + 1) != 0) { Item.IncludeStudentLocationActivity = true; }

            if ((Item.StudentLocation.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeStudentLocationActivityDescription = true; }

            if ((Item.StudentLocation.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeStudentLocationActivityShortDescription = true; }

            if ((Item.StudentLocation.IndexOf("<Course>") + 1) != 0) { Item.IncludeStudentLocationCourse = true; }

            if ((Item.StudentLocation.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeStudentLocationCourseDescription = true; }

            if ((Item.StudentLocation.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeStudentLocationTeacherName = true; }

            if ((Item.StudentLocation.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeStudentLocationTeacherInitials = true; }

            // The token "<Room>" sets only the room number flag; a location template wanting the
            // name must also hold "<Room Name>".
            if ((Item.StudentLocation.IndexOf("<Room>") + 1) != 0) { Item.IncludeStudentLocationRoom = true; }

            if ((Item.StudentLocation.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeStudentLocationRoomName = true; }

            if ((Item.StudentLocation.IndexOf("<Comments>") + 1) != 0) { Item.IncludeStudentLocationComments = true; }

            if ((Item.StudentLocation.IndexOf("<Homework>") + 1) != 0) { Item.IncludeStudentLocationHomework = true; }

            if ((Item.StudentLocation.IndexOf("<Label>") + 1) != 0) { Item.IncludeStudentLocationLabel = true; }

            if ((Item.StudentLocation.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeStudentLocationBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.StudentTeacher for the IncludeStudentTeacher flags.
        /// </summary>
        public static bool SetStudentTeacherBooleans(FormatAndContent Item)
        {
            if ((Item.StudentTeacher.IndexOf("<Activity>") + 1) != 0) { Item.IncludeStudentTeacherActivity = true; }

            if ((Item.StudentTeacher.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeStudentTeacherActivityDescription = true; }

            if ((Item.StudentTeacher.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeStudentTeacherActivityShortDescription = true; }

            if ((Item.StudentTeacher.IndexOf("<Course>") + 1) != 0) { Item.IncludeStudentTeacherCourse = true; }

            if ((Item.StudentTeacher.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeStudentTeacherCourseDescription = true; }

            // Setting this flag makes StudentAdd store a name for every row, even rows with no
            // Fornavne or Efternavn.
            if ((Item.StudentTeacher.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeStudentTeacherTeacherName = true; }

            if ((Item.StudentTeacher.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeStudentTeacherTeacherInitials = true; }

            if ((Item.StudentTeacher.IndexOf("<Room>") + 1) != 0) { Item.IncludeStudentTeacherRoom = true; }

            if ((Item.StudentTeacher.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeStudentTeacherRoomName = true; }

            if ((Item.StudentTeacher.IndexOf("<Comments>") + 1) != 0) { Item.IncludeStudentTeacherComments = true; }

            if ((Item.StudentTeacher.IndexOf("<Homework>") + 1) != 0) { Item.IncludeStudentTeacherHomework = true; }

            if ((Item.StudentTeacher.IndexOf("<Label>") + 1) != 0) { Item.IncludeStudentTeacherLabel = true; }

            if ((Item.StudentTeacher.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeStudentTeacherBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.RoomSubject for the IncludeRoomSubject flags used by RoomAdd and
        /// RoomReplace.
        /// </summary>
        public static bool SetRoomSubjectBooleans(FormatAndContent Item)
        {
            if ((Item.RoomSubject.IndexOf("<Activity>") + 1) != 0) { Item.IncludeRoomSubjectActivity = true; }

            if ((Item.RoomSubject.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeRoomSubjectActivityDescription = true; }

            if ((Item.RoomSubject.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeRoomSubjectActivityShortDescription = true; }

            if ((Item.RoomSubject.IndexOf("<Course>") + 1) != 0) { Item.IncludeRoomSubjectCourse = true; }

            if ((Item.RoomSubject.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeRoomSubjectCourseDescription = true; }

            if ((Item.RoomSubject.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeRoomSubjectTeacherName = true; }

            if ((Item.RoomSubject.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeRoomSubjectTeacherInitials = true; }

            // For room timetables a "<Room>" in the subject shows the room numbers of the event.
            if ((Item.RoomSubject.IndexOf("<Room>") + 1) != 0) { Item.IncludeRoomSubjectRoom = true; }

            if ((Item.RoomSubject.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeRoomSubjectRoomName = true; }

            if ((Item.RoomSubject.IndexOf("<Comments>") + 1) != 0) { Item.IncludeRoomSubjectComments = true; }

            if ((Item.RoomSubject.IndexOf("<Homework>") + 1) != 0) { Item.IncludeRoomSubjectHomework = true; }

            if ((Item.RoomSubject.IndexOf("<Label>") + 1) != 0) { Item.IncludeRoomSubjectLabel = true; }

            if ((Item.RoomSubject.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeRoomSubjectBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.RoomLocation for the IncludeRoomLocation flags.
        /// </summary>
        public static bool SetRoomLocationBooleans(FormatAndContent Item)
        {
            if ((Item.RoomLocation.IndexOf("<Activity>") + 1) != 0) { Item.IncludeRoomLocationActivity = true; }

            if ((Item.RoomLocation.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeRoomLocationActivityDescription = true; }

            if ((Item.RoomLocation.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeRoomLocationActivityShortDescription = true; }

            if ((Item.RoomLocation.IndexOf("<Course>") + 1) != 0) { Item.IncludeRoomLocationCourse = true; }

            if ((Item.RoomLocation.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeRoomLocationCourseDescription = true; }

            if ((Item.RoomLocation.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeRoomLocationTeacherName = true; }

            if ((Item.RoomLocation.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeRoomLocationTeacherInitials = true; }

            // A location template of just "<Room> <Room Name>" sets both room flags, giving e.g.
            // "101 Lab".
            if ((Item.RoomLocation.IndexOf("<Room>") + 1) != 0) { Item.IncludeRoomLocationRoom = true; }

            if ((Item.RoomLocation.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeRoomLocationRoomName = true; }

            if ((Item.RoomLocation.IndexOf("<Comments>") + 1) != 0) { Item.IncludeRoomLocationComments = true; }

            if ((Item.RoomLocation.IndexOf("<Homework>") + 1) != 0) { Item.IncludeRoomLocationHomework = true; }

            if ((Item.RoomLocation.IndexOf("<Label>") + 1) != 0) { Item.IncludeRoomLocationLabel = true; }

            if ((Item.RoomLocation.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeRoomLocationBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.RoomTeacher for the IncludeRoomTeacher flags.
        /// </summary>
        public static bool SetRoomTeacherBooleans(FormatAndContent Item)
        {
            if ((Item.RoomTeacher.IndexOf("<Activity>") + 1) != 0) { Item.IncludeRoomTeacherActivity = true; }

            if ((Item.RoomTeacher.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeRoomTeacherActivityDescription = true; }

            if ((Item.RoomTeacher.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeRoomTeacherActivityShortDescription = true; }

            if ((Item.RoomTeacher.IndexOf("<Course>") + 1) != 0) { Item.IncludeRoomTeacherCourse = true; }

            if ((Item.RoomTeacher.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeRoomTeacherCourseDescription = true; }

            if ((Item.RoomTeacher.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeRoomTeacherTeacherName = true; }

            if ((Item.RoomTeacher.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeRoomTeacherTeacherInitials = true; }

            if ((Item.RoomTeacher.IndexOf("<Room>") + 1) != 0) { Item.IncludeRoomTeacherRoom = true; }

            if ((Item.RoomTeacher.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeRoomTeacherRoomName = true; }

            if ((Item.RoomTeacher.IndexOf("<Comments>") + 1) != 0) { Item.IncludeRoomTeacherComments = true; }

            if ((Item.RoomTeacher.IndexOf("<Homework>") + 1) != 0) { Item.IncludeRoomTeacherHomework = true; }

            if ((Item.RoomTeacher.IndexOf("<Label>") + 1) != 0) { Item.IncludeRoomTeacherLabel = true; }

            // The last test of each setter is <BlockType>, the thirteenth token; every setter
            // checks the same thirteen.
            if ((Item.RoomTeacher.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeRoomTeacherBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.ActivitySubject for the IncludeActivitySubject flags, shared by
        /// Activity and Lecture timetables.
        /// </summary>
        public static bool SetActivitySubjectBooleans(FormatAndContent Item)
        {
            // Because flags are only ever set, calling the setter again on the same item changes
            // nothing.
            if ((Item.ActivitySubject.IndexOf("<Activity>") + 1) != 0) { Item.IncludeActivitySubjectActivity = true; }

            if ((Item.ActivitySubject.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeActivitySubjectActivityDescription = true; }

            if ((Item.ActivitySubject.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeActivitySubjectActivityShortDescription = true; }

            if ((Item.ActivitySubject.IndexOf("<Course>") + 1) != 0) { Item.IncludeActivitySubjectCourse = true; }

            if ((Item.ActivitySubject.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeActivitySubjectCourseDescription = true; }

            if ((Item.ActivitySubject.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeActivitySubjectTeacherName = true; }

            if ((Item.ActivitySubject.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeActivitySubjectTeacherInitials = true; }

            if ((Item.ActivitySubject.IndexOf("<Room>") + 1) != 0) { Item.IncludeActivitySubjectRoom = true; }

            if ((Item.ActivitySubject.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeActivitySubjectRoomName = true; }

            if ((Item.ActivitySubject.IndexOf("<Comments>") + 1) != 0) { Item.IncludeActivitySubjectComments = true; }

            if ((Item.ActivitySubject.IndexOf("<Homework>") + 1) != 0) { Item.IncludeActivitySubjectHomework = true; }

            if ((Item.ActivitySubject.IndexOf("<Label>") + 1) != 0) { Item.IncludeActivitySubjectLabel = true; }

            if ((Item.ActivitySubject.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeActivitySubjectBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.ActivityLocation for the IncludeActivityLocation flags.
        /// </summary>
        public static bool SetActivityLocationBooleans(FormatAndContent Item)
        {
            // Each token is searched from the start of the template, so its position does not
            // affect the result.
            if ((Item.ActivityLocation.IndexOf("<Activity>") + 1) != 0) { Item.IncludeActivityLocationActivity = true; }

            if ((Item.ActivityLocation.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeActivityLocationActivityDescription = true; }

            if ((Item.ActivityLocation.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeActivityLocationActivityShortDescription = true; }

            if ((Item.ActivityLocation.IndexOf("<Course>") + 1) != 0) { Item.IncludeActivityLocationCourse = true; }

            if ((Item.ActivityLocation.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeActivityLocationCourseDescription = true; }

            if ((Item.ActivityLocation.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeActivityLocationTeacherName = true; }

            if ((Item.ActivityLocation.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeActivityLocationTeacherInitials = true; }

            if ((Item.ActivityLocation.IndexOf("<Room>") + 1) != 0) { Item.IncludeActivityLocationRoom = true; }

            if ((Item.ActivityLocation.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeActivityLocationRoomName = true; }

            if ((Item.ActivityLocation.IndexOf("<Comments>") + 1) != 0) { Item.IncludeActivityLocationComments = true; }

            if ((Item.ActivityLocation.IndexOf("<Homework>") + 1) != 0) { Item.IncludeActivityLocationHomework = true; }

            if ((Item.ActivityLocation.IndexOf("<Label>") + 1) != 0) { Item.IncludeActivityLocationLabel = true; }

            if ((Item.ActivityLocation.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeActivityLocationBlockType = true; }

            return true;
        }

        /// <summary>
        /// Same tests against Item.ActivityTeacher for the IncludeActivityTeacher flags.
        /// </summary>
        public static bool SetActivityTeacherBooleans(FormatAndContent Item)
        {
            if ((Item.ActivityTeacher.IndexOf("<Activity>") + 1) != 0) { Item.IncludeActivityTeacherActivity = true; }

            if ((Item.ActivityTeacher.IndexOf("<Activity Description>") + 1) != 0) { Item.IncludeActivityTeacherActivityDescription = true; }

            if ((Item.ActivityTeacher.IndexOf("<Activity Short Description>") + 1) != 0) { Item.IncludeActivityTeacherActivityShortDescription = true; }

            if ((Item.ActivityTeacher.IndexOf("<Course>") + 1) != 0) { Item.IncludeActivityTeacherCourse = true; }

            if ((Item.ActivityTeacher.IndexOf("<Course Description>") + 1) != 0) { Item.IncludeActivityTeacherCourseDescription = true; }

            if ((Item.ActivityTeacher.IndexOf("<Teacher Name>") + 1) != 0) { Item.IncludeActivityTeacherTeacherName = true; }

            if ((Item.ActivityTeacher.IndexOf("<Teacher Initials>") + 1) != 0) { Item.IncludeActivityTeacherTeacherInitials = true; }

            if ((Item.ActivityTeacher.IndexOf("<Room>") + 1) != 0) { Item.IncludeActivityTeacherRoom = true; }

            if ((Item.ActivityTeacher.IndexOf("<Room Name>") + 1) != 0) { Item.IncludeActivityTeacherRoomName = true; }

            if ((Item.ActivityTeacher.IndexOf("<Comments>") + 1) != 0) { Item.IncludeActivityTeacherComments = true; }

            if ((Item.ActivityTeacher.IndexOf("<Homework>") + 1) != 0) { Item.IncludeActivityTeacherHomework = true; }

            if ((Item.ActivityTeacher.IndexOf("<Label>") + 1) != 0) { Item.IncludeActivityTeacherLabel = true; }

            // Completes the twelve setters: four object-type groups times three templates.
            if ((Item.ActivityTeacher.IndexOf("<BlockType>") + 1) != 0) { Item.IncludeActivityTeacherBlockType = true; }

            return true;
        }

        /// <summary>
        /// Runs all twelve flag setters over every loaded settings item. Each setter returns true,
        /// so the loop always finishes and the method returns true; TimeTable still treats false as
        /// a reason to return null.
        /// </summary>
        public bool SetSchemaBooleans()
        {
            // Every settings item is processed, not only the one for the current rows, since later
            // rows may belong to other admin servers.
            foreach (FormatAndContent Item in FormatAndContents)
            {
                if (!SetEmployeeSubjectBooleans(Item)) { return false; }
                if (!SetEmployeeLocationBooleans(Item)) { return false; }
                if (!SetEmployeeTeacherBooleans(Item)) { return false; }

                if (!SetStudentSubjectBooleans(Item)) { return false; }
                if (!SetStudentLocationBooleans(Item)) { return false; }
                if (!SetStudentTeacherBooleans(Item)) { return false; }

                if (!SetRoomSubjectBooleans(Item)) { return false; }
                if (!SetRoomLocationBooleans(Item)) { return false; }
                if (!SetRoomTeacherBooleans(Item)) { return false; }

                if (!SetActivitySubjectBooleans(Item)) { return false; }
                if (!SetActivityLocationBooleans(Item)) { return false; }
                if (!SetActivityTeacherBooleans(Item)) { return false; }

            }
            return true;
        }

        /// <summary>
        /// Only stores the connection values; no connection is opened until TimeTable runs, and
        /// settings are loaded on the first call that finds rows.
        /// </summary>
        public TimeTableDLL(string Server, string DataBaseName, string User, string Password, bool Encrypt)
        { SQLServer = Server; SQLDataBaseName = DataBaseName; SQLUser = User; SQLPassword = Password; SQLConnectionEncryption = Encrypt; }

        /// <summary>
        /// Builds the connection string and returns an opened SqlConnection that the caller owns
        /// and must close, as TimeTable does in its finally block. Open throws if the server cannot
        /// be reached within the 30-second Connection Timeout.
        /// </summary>
        public SqlConnection Connect2SQLServer()
        {
            // The tcp: prefix selects the TCP protocol, and MultipleActiveResultSets=True allows
            // more than one open reader on the connection at once.
            string sqlConnectionString = $"Server=tcp:{SQLServer};Database={SQLDataBaseName};MultipleActiveResultSets=True;Encrypt={SQLConnectionEncryption};Connection Timeout=30";
            // The empty string decides between SQL login and integrated authentication.
            if (SQLUser != "")
            {
                // Values are wrapped in single quotes with embedded quotes doubled, so a password
                // ab'c is written PWD='ab''c' and read back as ab'c.
                sqlConnectionString += $";UID='{SQLUser.Replace("'", "''")}';PWD='{SQLPassword.Replace("'", "''")}'";
            }
            else
            {
                // Without a user name the process account's Windows credentials are used.
                sqlConnectionString += $";Trusted_Connection=Yes";
            }
            // The connection string is fixed at construction of the SqlConnection; the instance
            // fields are read afresh on every call.
            var LocalSQLDBConnection = new SqlConnection { ConnectionString = sqlConnectionString };

            // The returned connection is already open, so callers must not call Open again.
            LocalSQLDBConnection.Open();

            return LocalSQLDBConnection;
        }

        /// <summary>
        /// Reads every settings row joined with the admin servers that use it and appends one
        /// FormatAndContent per settings ID to FormatAndContents, recording each linked
        /// SkemaBrikkerAdminServers_ID in its AdminServerIDs. The join repeats a settings row once
        /// per admin server and the query orders by ID, so consecutive rows with the same ID are
        /// merged. Settings with no admin server do not appear in the join and are not loaded.
        /// </summary>
        public void LoadFormatAndContentSettings(SqlConnection LocalSQLDBConnection)
        {
            // Holds the ID of the item being built; starting at 0 makes the first row open a new
            // item for any nonzero ID.
            int LastID = 0;

            // Read from database
            var SQLDBCommand = new SqlCommand(@"
Select TimeTableContentAndFormatSettings.*, SkemaBrikkerAdminServers.SkemaBrikkerAdminServers_ID
From TimeTableContentAndFormatSettings
Join SkemaBrikkerAdminServers On (TimeTableContentAndFormatSettings.ID = SkemaBrikkerAdminServers.TimeTableContentAndFormatSettings_ID) 
Order By TimeTableContentAndFormatSettings.ID
", LocalSQLDBConnection);

            // Fill puts the whole result into the first table of the DataSet before any row is
            // examined.
            var Fields = new DataSet();
            new SqlDataAdapter(SQLDBCommand).Fill(Fields);

            // An empty join is an error here rather than a null return; inside TimeTable the
            // exception reaches its catch block, which logs and rethrows it.
            if (Fields.Tables[0].Rows.Count == 0) { throw new Exception("No data in TimeTableContentAndFormatSettings"); }

            // Stays null until the first ID change, so the first pass never adds an empty item.
            FormatAndContent Item = null;
            foreach (DataRow Row in Fields.Tables[0].Rows)
            {
                // Example: rows (ID 1, server 10), (1, 11), (2, 12) give two items, ID 1 with
                // servers 10 and 11 and ID 2 with server 12.
                if (LastID != (int)Row["ID"])
                {
                    // Add new
                    if (Item != null)
                    {
                        // An item is complete once the ID changes, so it is added only then; the
                        // final item is added after the loop.
                        FormatAndContents.Add(Item);
                    }

                    // The (int), (bool) and enum casts expect non-NULL columns of those types and
                    // throw InvalidCastException on NULL; template columns use ToString, so a NULL
                    // template becomes an empty string.
                    Item = new FormatAndContent()
                    {
                        ID = (int)Row["ID"],
                        LanguageID = (LanguageTypes)Row["LanguageID"],
                        Color = Row["Color"].ToString(),
                        SetCategory = (bool)Row["SetCategory"],
                        WhenUpdatedNotifyInterval = (int)Row["WhenUpdatedNotifyInterval"],

                        EmployeeSubject = Row["EmployeeSubject"].ToString(),
                        EmployeeLocation = Row["EmployeeLocation"].ToString(),
                        EmployeeTeacher = Row["EmployeeTeacher"].ToString(),

                        StudentSubject = Row["StudentSubject"].ToString(),
                        StudentLocation = Row["StudentLocation"].ToString(),
                        StudentTeacher = Row["StudentTeacher"].ToString(),

                        RoomSubject = Row["RoomSubject"].ToString(),
                        RoomLocation = Row["RoomLocation"].ToString(),
                        RoomTeacher = Row["RoomTeacher"].ToString(),

                        ActivitySubject = Row["ActivitySubject"].ToString(),
                        ActivityLocation = Row["ActivityLocation"].ToString(),
                        ActivityTeacher = Row["ActivityTeacher"].ToString(),

                        ShowActivity = (bool)Row["ShowActivity"],
                        ShowActivityDescription = (bool)Row["ShowActivityDescription"],
                        ShowActivityShortDescription = (bool)Row["ShowActivityShortDescription"],
                        ShowCourse = (bool)Row["ShowCourse"],
                        ShowCourseDescription = (bool)Row["ShowCourseDescription"],
                        ShowTeachers = (bool)Row["ShowTeachers"],
                        ShowLessonNumber = (bool)Row["ShowLessonNumber"],
                        ShowComments = (bool)Row["ShowComments"],
                        ShowCourseLevel = (bool)Row["ShowCourseLevel"],
                        ShowHomework = (bool)Row["ShowHomework"],
                        ShowLabel = (bool)Row["ShowLabel"],
                        ShowBlockType = (bool)Row["ShowBlockType"],
                        ShowRoom = (bool)Row["ShowRoom"],
                    };

                    // Remembering the ID makes the following rows of the same settings skip
                    // creation and only add their server.
                    LastID = (int)Row["ID"];
                }

                // Runs for every row, the first of each ID included, so each admin server linked
                // to the settings is recorded once per join row.
                Item.AdminServerIDs.Add((int)Row["SkemaBrikkerAdminServers_ID"]);

            }

            // Adds the last item, which the loop leaves pending because no later ID change occurs.
            if (Item != null)
            {
                FormatAndContents.Add(Item);
            }
        }

        /// <summary>
        /// Returns one TimetableItem per event selected by SQLCriteria for the given object type,
        /// or null when no server or database is configured, no rows match, or every event was
        /// skipped. SQLCriteria is inserted verbatim after "Where (1 = 1) And"; Language overrides
        /// the settings language unless it is _UNDETERMINED; Prefix adds labels to body lines;
        /// Options adds absence, e-learning and blocking columns and can switch to the absence
        /// tables. Query errors are logged to the event log and rethrown.
        /// </summary>
        public TimetableItem[] TimeTable(ObjectTypes ObjectType, string SQLCriteria, string CallerSystemName, LanguageTypes Language, bool Prefix, ControlOptions Options)
        {
            // Replaced by the opened connection from Connect2SQLServer before any query runs.
            SqlConnection LocalSQLDBConnection = new SqlConnection();
            string SQLDBCommandString = "";
            // Assigned for every all-day event before it is read, so its value only matters for
            // those events.
            string AllDaySubject = "";
            // Tracks the previous row's SkemaBegivenhed_ID in both passes over the rows.
            string LastSkemaBegivenhedID = "";
            string TempStartTime;
            string TempEndTime;

            string Subject_Phrase = "";
            string Location_Phrase = "";
            string Teacher_Phrase = "";
            string SubjectStr = "";
            string LocationStr = "";
            string TeacherStr = "";
            string HugeBody = "";

            string SkemaBegivenhedID = "";
            // Starts at -1 so that after counting n events it equals n - 1, the last index; it is
            // later reused as the write index for kept items.
            long Counter = -1;
            // Keeps the last index from the counting pass for the final resize.
            int LastIndex = 0;
            // Counts all-day events dropped for lacking a subject; the array is shrunk by this
            // amount at the end.
            int SkippedCount = 0;
            TimetableItem[] TimeTableItems;
            string TempTimeTableID = "";
            string TempTimeTableDate = "";
            string TempTimeTableEndDate = "";
            int TempAdminServerID = 0;
            // Starts at 0 so the first row compares unequal for any nonzero admin server ID and
            // reselects the settings.
            int oldAdminServerID = 0;
            // Per-event flag, true when the blocked column is not "0" and the InternetBlock option
            // is set.
            bool TempTimeTableBlocked = false;
            string TempElearningForceURL = "";
            string TempHomework = "";
            string TempComment = "";
            string TempLabel = "";
            string TempBlockType = "";
            string TempLessonNumberStr = "";
            string TempUmsHomework = "";
            string TempUmsComment = "";
            bool TempVerified = false;
            bool TempAllowAbsence = false;
            bool TempAllDayEvent = false;
            bool TempOtherActivity = false;
            bool TempExamEvent = false;
            bool TempCensor = false;
            bool TempIsPrivate = false;
            // -1 is the value kept when the absence options are off or the object type is not
            // Student.
            int TempAbsenceStatus = -1;
            int TempAbsenceTooLate = -1;
            int TempNumberOfParticipants = 0;
            int TempNumberOfTeachers = 0;
            int TempNumberOfRooms = 0;
            int TempNumberOfActivities = 0;
            int TempNumberOfCourses = 0;
            // default(DateTime) placeholders, overwritten from the first row before use.
            DateTime TempTimeTableRealDate = default;
            DateTime TempTimeTableRealEndDate = default;
            DateTime TempTimeTableRealStartDateTime = default;
            DateTime TempTimeTableRealEndDateTime = default;
            DateTime TempWhenUpdated;
            LanguageTypes TempLanguageTypes = LanguageTypes.Danish;

            // Receives the timetable rows; the second pass reads them after the connection has
            // been closed.
            var Fields = new DataSet();

            // Make CallerSystemName lowercase
            CallerSystemName = CallerSystemName.ToLower();

            // Both operands are plain comparisons, so | gives the same result as ||; without a
            // server or database name no connection is tried and the caller gets null.
            if ((SQLServer == "") | (SQLDataBaseName == ""))
            {
                return null;
            }

            // Get connection
            LocalSQLDBConnection = Connect2SQLServer();

            // Setting settings
            try
            {
                // The batch starts by declaring @GetDate as GetUTCDate() shifted to the offset in
                // TimeZoneOffsetString, so any later clause in the batch, the caller's criteria
                // included, can refer to it. The fixed column list is shared by every object type;
                // optional columns are appended below before the FROM clause.
                SQLDBCommandString = @"
Declare @GetDate As DateTime = SWITCHOFFSET(Convert(DatetimeOffset, GetUTCDate()), '" + TimeZoneOffsetString + @"')

Select SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID, SkemaBrikkerNewEntries.SkemaBegivenhed_ID, SkemaBrikkerNewEntries.Homework, SkemaBrikkerNewEntries.Comments, SkemaBrikkerNewEntries.Label, SkemaBrikkerNewEntries.BlockType
, SkemaBrikkerNewEntries.LEKTIONSNR, SkemaBrikkerNewEntries.Dato, SkemaBrikkerNewEntries.EndDate, SkemaBrikkerNewEntries.StartTime, SkemaBrikkerNewEntries.EndTime
, SkemaBrikkerNewEntries.RoomID, SkemaBrikkerNewEntries.RoomNumber, SkemaBrikkerNewEntries.RoomName, SkemaBrikkerNewEntries.CPR, SkemaBrikkerNewEntries.Fornavne
, SkemaBrikkerNewEntries.Efternavn, SkemaBrikkerNewEntries.Initialer, SkemaBrikkerNewEntries.Activity, SkemaBrikkerNewEntries.ActivityDescription, SkemaBrikkerNewEntries.ActivityShortDescription, SkemaBrikkerNewEntries.ActivityDisplayName, SkemaBrikkerNewEntries.ActivityDepartment, SkemaBrikkerNewEntries.ActivityType
, SkemaBrikkerNewEntries.Description, SkemaBrikkerNewEntries.DescriptionShort, SkemaBrikkerNewEntries.CourseLevel
, SkemaBrikkerNewEntries.RealStartDate, SkemaBrikkerNewEntries.RealEndDate, SkemaBrikkerNewEntries.RealStartDateTime, SkemaBrikkerNewEntries.RealEndDateTime
, SkemaBrikkerNewEntries.NumberOfParticipants, SkemaBrikkerNewEntries.NumberOfTeachers, SkemaBrikkerNewEntries.NumberOfRooms, SkemaBrikkerNewEntries.NumberOfActivities, SkemaBrikkerNewEntries.NumberOfCourses
, SkemaBrikkerNewEntries.WhenUpdated
, AllowAbsence, AllDayEvent, OtherActivity, ExamEvent, Censor, IsPrivate

, TimeTableBlocks_AddonInfo.HomeWork As UMS_HomeWork, TimeTableBlocks_AddonInfo.Comments As UMS_Comments
";

                // The absence status subquery is added only for student timetables. TimeTable
                // later reads AbsenceStatus under the same condition, and the two conditions must
                // stay in step, since reading a column absent from the result throws.
                if (Options.Absence_Status && ObjectType == ObjectTypes.Student)
                {
                    // Both variants pick one status per student and event: for a manual
                    // registration a notice overrides it only when OverwriteManual is 'True', for
                    // an automatic one only when OverwriteAutomatic is 'True', and when one side
                    // is missing the other is used. When nothing is found the admin server's
                    // DefaultAbsenceCode is returned.
                    if (Options.UseAbsence_Stat_TimeTable)
                    {
                        // This variant reads Absence_Stat_Register and matches notices whose date
                        // range covers the event's RealStartDate.
                        SQLDBCommandString += @"
, IsNull(
    (
   Select Top 1 IsNull((
	Case 
		When Absence_Stat_Register.autoregister = 'False' Then (Case When Absence_AdminAbsentNotices.OverwriteManual = 'True' Then Absence_AdminAbsentNotices.AbsenceStatus Else Absence_Stat_Register.status End)
		When Absence_Stat_Register.autoregister = 'True' Then (Case When Absence_AdminAbsentNotices.OverwriteAutomatic = 'True' Then Absence_AdminAbsentNotices.AbsenceStatus Else Absence_Stat_Register.status End)
		When Absence_Stat_Register.status Is Null Then Absence_AdminAbsentNotices.AbsenceStatus
		When Absence_AdminAbsentNotices.AbsenceStatus Is Null Then Absence_Stat_Register.status
	End), SkemaBrikkerAdminServers.DefaultAbsenceCode) As status
    From Absence_Stat_Register
	Left Join Absence_AdminAbsentNotices ON (Absence_AdminAbsentNotices.SLI_ID = Absence_Stat_Register.SLI_ID) 
        And (Absence_Stat_TimeTableNewEntries.RealStartDate Between Absence_AdminAbsentNotices.StartDate And Absence_AdminAbsentNotices.EndDate)
    Where 
    (Absence_Stat_Register.SkemaBrikkerAdminServers_ID = Absence_TimeTable_Students.SkemaBrikkerAdminServers_ID)
    And (Absence_Stat_Register.SkemaBegivenhed_ID = Absence_TimeTable_Students.SkemaBegivenhed_ID) 
    And (Absence_Stat_Register.SLI_ID = Absence_TimeTable_Students.SLI_ID)
    )
    , SkemaBrikkerAdminServers.DefaultAbsenceCode
) As AbsenceStatus
";
                    }
                    else
                    {
                        // This variant reads Absence_Register and matches on the
                        // SkemaBrikker_Students row of the current result row; with
                        // UseAbsence_TimeTable set, the table renaming below redirects these names
                        // to the absence tables.
                        SQLDBCommandString += @"
, IsNull(
    (
   Select Top 1 IsNull((
	Case 
		When Absence_Register.autoregister = 'False' Then (Case When Absence_AdminAbsentNotices.OverwriteManual = 'True' Then Absence_AdminAbsentNotices.AbsenceStatus Else Absence_Register.status End)
		When Absence_Register.autoregister = 'True' Then (Case When Absence_AdminAbsentNotices.OverwriteAutomatic = 'True' Then Absence_AdminAbsentNotices.AbsenceStatus Else Absence_Register.status End)
		When Absence_Register.status Is Null Then Absence_AdminAbsentNotices.AbsenceStatus
		When Absence_AdminAbsentNotices.AbsenceStatus Is Null Then Absence_Register.status
	End), SkemaBrikkerAdminServers.DefaultAbsenceCode) As status
    From Absence_Register
	Left Join Absence_AdminAbsentNotices ON (Absence_AdminAbsentNotices.SLI_ID = Absence_Register.SLI_ID) 
        And (SkemaBrikkerNewEntries.RealStartDate Between Absence_AdminAbsentNotices.StartDate And Absence_AdminAbsentNotices.EndDate)
    Where 
    (Absence_Register.SkemaBrikkerAdminServers_ID = SkemaBrikker_Students.SkemaBrikkerAdminServers_ID)
    And (Absence_Register.SkemaBegivenhed_ID = SkemaBrikker_Students.SkemaBegivenhed_ID) 
    And (Absence_Register.SLI_ID = SkemaBrikker_Students.SLI_ID)
    )
    , SkemaBrikkerAdminServers.DefaultAbsenceCode
) As AbsenceStatus
";
                    }
                }

                // TooLate is -1 when no matching row exists; it is read back under the same
                // student condition.
                if (Options.Absence_TooLate && ObjectType == ObjectTypes.Student)
                {
                    SQLDBCommandString += ", IsNull((SELECT Top 1 TooLate FROM Absence_TimeTable_Students As Dummy Where (Dummy.ID = SkemaBrikker_Students.SLI_ID) And (Dummy.SkemaBrikkerAdminServers_ID = SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID) and (Dummy.SkemaBegivenhed_ID = SkemaBrikkerNewEntries.SkemaBegivenhed_ID)), -1) As TooLate \r\n";
                }

                // With UseAbsence_TimeTable the main table, once renamed, supplies Verified
                // directly; otherwise it is looked up per event with 'False' as the default.
                if (Options.Absence_Verified)
                {
                    if (Options.UseAbsence_TimeTable)
                    {
                        SQLDBCommandString += ", Verified \r\n";
                    }
                    else
                    {
                        // Names Absence_TimetableNewEntries directly; the stat-table renaming
                        // further down redirects this name as well.
                        SQLDBCommandString += ", IsNull((SELECT Top 1 Verified FROM Absence_TimetableNewEntries As Dummy Where (Dummy.SkemaBrikkerAdminServers_ID = SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID) and (Dummy.SkemaBegivenhed_ID = SkemaBrikkerNewEntries.SkemaBegivenhed_ID)), 'False') As Verified \r\n";
                    }
                }

                // Looks up a URL by the event's Activity value and gives '' when none exists.
                if (Options.ELearningForce_URL)
                {
                    SQLDBCommandString += ", ISNULL((SELECT URL FROM ELearningForce_Sites Where (Name = SkemaBrikkerNewEntries.Activity)), '') AS URL \r\n";
                }
                if (Options.InternetBlock)
                {
                    // blocked is 0 when no InternetBlock row exists, otherwise that row's ID;
                    // TimeTable treats any text other than "0" as blocked.
                    SQLDBCommandString += ", ISNULL((SELECT TOP 1 ID FROM InternetBlock Where SkemaBrikkerAdminServers_ID = SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID and SkemaBegivenhed_ID = SkemaBrikkerNewEntries.SkemaBegivenhed_ID), 0) AS blocked \r\n";
                }

                // Each result row is one SkemaBrikkerNewEntries row with its admin server and
                // addon info. The inner join drops rows whose admin server is not registered; the
                // left join keeps rows with no TimeTableBlocks_AddonInfo, leaving UMS_HomeWork and
                // UMS_Comments NULL.
                SQLDBCommandString += @"
From SkemaBrikkerNewEntries
Join SkemaBrikkerAdminServers On SkemaBrikkerAdminServers.SkemaBrikkerAdminServers_ID = SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID
Left Outer Join TimeTableBlocks_AddonInfo On ((SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID = TimeTableBlocks_AddonInfo.SkemaBrikkerAdminServers_ID) And (SkemaBrikkerNewEntries.SkemaBegivenhed_ID = TimeTableBlocks_AddonInfo.SkemaBegivenhed_ID))
";

                // The link-table join repeats each event once per linked student, teacher, room or
                // activity, which is why the row loop groups by SkemaBegivenhed_ID and
                // deduplicates values. With OnlyUse_NewEntries set no link table is joined, so
                // criteria naming a link table would refer to a table absent from the query.
                if (Options.OnlyUse_NewEntries == false)
                {
                    // Student timetables join SkemaBrikker_Students, the table the absence
                    // subqueries also refer to.
                    if (ObjectType == ObjectTypes.Student)
                    {
                        SQLDBCommandString += @"
Join SkemaBrikker_Students On (SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID = SkemaBrikker_Students.SkemaBrikkerAdminServers_ID) And (SkemaBrikkerNewEntries.SkemaBegivenhed_ID = SkemaBrikker_Students.SkemaBegivenhed_ID)
";
                    }

                    // Teacher and Employee share the teacher link table.
                    if (ObjectType == ObjectTypes.Teacher | ObjectType == ObjectTypes.Employee)
                    {
                        SQLDBCommandString += @"
Join SkemaBrikker_Teachers On (SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID = SkemaBrikker_Teachers.SkemaBrikkerAdminServers_ID) And (SkemaBrikkerNewEntries.SkemaBegivenhed_ID = SkemaBrikker_Teachers.SkemaBegivenhed_ID) 
";
                    }

                    // Room timetables join the room link table.
                    if (ObjectType == ObjectTypes.Room)
                    {
                        SQLDBCommandString += @"
Join SkemaBrikker_Rooms On (SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID = SkemaBrikker_Rooms.SkemaBrikkerAdminServers_ID) And (SkemaBrikkerNewEntries.SkemaBegivenhed_ID = SkemaBrikker_Rooms.SkemaBegivenhed_ID)
";
                    }

                    // With the stat tables in use, activity and lecture timetables get no
                    // link-table join.
                    if (ObjectType == ObjectTypes.Activity && Options.UseAbsence_Stat_TimeTable == false)
                    {
                        SQLDBCommandString += @"
Join SkemaBrikker_Activities On (SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID = SkemaBrikker_Activities.SkemaBrikkerAdminServers_ID) And (SkemaBrikkerNewEntries.SkemaBegivenhed_ID = SkemaBrikker_Activities.SkemaBegivenhed_ID) 
";
                    }

                    // Lectures join both the activity and Skolefag link tables, so rows multiply
                    // by both.
                    if (ObjectType == ObjectTypes.Lecture && Options.UseAbsence_Stat_TimeTable == false)
                    {
                        SQLDBCommandString += @"
Join SkemaBrikker_Activities On (SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID = SkemaBrikker_Activities.SkemaBrikkerAdminServers_ID) And (SkemaBrikkerNewEntries.SkemaBegivenhed_ID = SkemaBrikker_Activities.SkemaBegivenhed_ID) 
Join SkemaBrikker_Skolefag On (SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID = SkemaBrikker_Skolefag.SkemaBrikkerAdminServers_ID) And (SkemaBrikkerNewEntries.SkemaBegivenhed_ID = SkemaBrikker_Skolefag.SkemaBegivenhed_ID) 
";
                    }
                }


                // (1 = 1) lets the criteria always begin with And; blank or whitespace-only
                // criteria add nothing, returning every row the joins allow.
                SQLDBCommandString = SQLDBCommandString + @"
Where
(1 = 1)
" + ((string.IsNullOrWhiteSpace(SQLCriteria) == true) ? "" : "And " + SQLCriteria) + @"
";

                // Absence_TimeTable and Absence_Stat_TimeTable
                if (Options.UseAbsence_TimeTable | Options.UseAbsence_Stat_TimeTable)
                {
                    // The Excluded filter applies only to the absence tables; the names written
                    // here are the original ones and are renamed below.
                    SQLDBCommandString += @"
And (SkemaBrikkerNewEntries.Excluded = 'False')
";
                    // Only students have an Excluded filter on the link table.
                    switch (ObjectType)
                    {
                        case ObjectTypes.Student:
                            {
                                SQLDBCommandString += @"
And (SkemaBrikker_Students.Excluded = 'False')
";
                                break;
                            }
                    }
                }

                // Rows of one event share its start and end times and the ID sorts right after
                // them, so an event's rows are adjacent, which the grouping loop depends on. The
                // later keys fix the order in which values are first seen within an event, and so
                // the order of the joined lists.
                SQLDBCommandString = SQLDBCommandString + @" Order by SkemaBrikkerNewEntries.RealStartDateTime, SkemaBrikkerNewEntries.RealEndDateTime, SkemaBrikkerNewEntries.Skemabegivenhed_ID, SkemaBrikkerNewEntries.Activity, SkemaBrikkerNewEntries.ActivityDescription, SkemaBrikkerNewEntries.RoomID, SkemaBrikkerNewEntries.RoomNumber, SkemaBrikkerNewEntries.RoomName, SkemaBrikkerNewEntries.CPR 
";

                // Change from Student to absence table and from Employee to Absence
                if (Options.UseAbsence_TimeTable)
                {
                    // Each Replace lowercases the whole statement first, so the SQL sent, the
                    // caller's criteria and any string literals in them included, is entirely
                    // lowercase. The teacher and student link tables and the main entry table are
                    // swapped for their absence counterparts.
                    SQLDBCommandString = SQLDBCommandString.ToLower().Replace("SkemaBrikker_Teachers".ToLower(), "Absence_Timetable_Teachers".ToLower());
                    SQLDBCommandString = SQLDBCommandString.ToLower().Replace("SkemaBrikker_Students".ToLower(), "Absence_Timetable_Students".ToLower());
                    SQLDBCommandString = SQLDBCommandString.ToLower().Replace("SkemaBrikkerNewEntries".ToLower(), "Absence_TimetableNewEntries".ToLower());
                }
                // With both absence options set, this block runs after the one above on the
                // already renamed text.
                if (Options.UseAbsence_Stat_TimeTable)
                {
                    SQLDBCommandString = SQLDBCommandString.ToLower().Replace("SkemaBrikker_Teachers".ToLower(), "Absence_Stat_Timetable_Teachers".ToLower());
                    SQLDBCommandString = SQLDBCommandString.ToLower().Replace("SkemaBrikker_Students".ToLower(), "Absence_Stat_Timetable_Students".ToLower());
                    SQLDBCommandString = SQLDBCommandString.ToLower().Replace("SkemaBrikkerNewEntries".ToLower(), "Absence_Stat_TimetableNewEntries".ToLower());
                    // Catches Absence_TimetableNewEntries, whether written by the Verified
                    // subquery or produced by the block above, and points it at the stat table;
                    // absence_stat_timetablenewentries does not contain that text, so nothing is
                    // renamed twice.
                    SQLDBCommandString = SQLDBCommandString.ToLower().Replace("Absence_TimetableNewEntries".ToLower(), "Absence_Stat_TimetableNewEntries".ToLower());
                }

                // Avoid throw timeout exception when fetching data with high amount of data
                var SQLDBCommand = new SqlCommand(SQLDBCommandString, LocalSQLDBConnection) { CommandTimeout = CommandTimeOut };
                // The adapter's SelectCommand is the command just built, so both assignments set
                // the same 1800-second timeout.
                var Adapter = new SqlDataAdapter(SQLDBCommand) { };
                Adapter.SelectCommand.CommandTimeout = CommandTimeOut;
                // The connection is already open, so Fill uses it and leaves it open; all rows
                // land in Fields.Tables[0], possibly several per event because of the link-table
                // joins.
                Adapter.Fill(Fields);

                // Returning inside try still runs the finally block, so the connection is closed
                // on this path too.
                if (Fields.Tables[0].Rows.Count == 0)
                {
                    return null;
                }
                else
                {
                    //Setting settings
                    if (IsSchemaSettingsLoaded == false)
                    {
                        // Settings are loaded only after rows were found, on the same open
                        // connection, before the finally block closes it; a failure here is logged
                        // like a query error.
                        LoadFormatAndContentSettings(LocalSQLDBConnection);
                        // A false result returns null without setting the loaded flag.
                        if (!SetSchemaBooleans())
                        {
                            return null;
                        }
                        // Set only after both steps succeed, so a failed load is attempted again
                        // on the next call.
                        IsSchemaSettingsLoaded = true;
                    }
                }
            }
            catch (Exception Exc)
            {
                // Log to eventviewer
                EventLog Log = new EventLog();
                // Writes an error entry under the "UMS Web" event source with the object type,
                // criteria, enabled options, language, exception and full SQL text, then rethrows.
                Log.Source = "UMS Web";

                // Only options that are true are listed, one per line.
                string OptionLines = "";

                if (Options.Absence_TooLate) OptionLines += "Absence_TooLate = " + Options.Absence_TooLate.ToString() + "\r\n";
                if (Options.Absence_Status) OptionLines += "Absence_Status = " + Options.Absence_Status.ToString() + "\r\n";
                if (Options.Absence_Verified) OptionLines += "Absence_Verified = " + Options.Absence_Verified.ToString() + "\r\n";
                if (Options.ELearningForce_URL) OptionLines += "ELearningForce_URL = " + Options.ELearningForce_URL.ToString() + "\r\n";
                if (Options.InternetBlock) OptionLines += "InternetBlock = " + Options.InternetBlock.ToString() + "\r\n";

                // The leading line break starts the option list on its own line after the
                // criteria.
                OptionLines = "\r\n" + OptionLines;

                // The SQL in the entry is the final text, after any lowercasing and table
                // renaming.
                Log.WriteEntry("UserType = " + ObjectType.ToString() + "\r\nSQLCriteria = " + SQLCriteria + OptionLines +
                    "\r\nCallerSystemName = " + CallerSystemName + "\r\nCallerSystemNameInteger = " + TempAdminServerID.ToString() + "\r\nLanguage = " + Language.ToString() + "\r\nError = " + Exc.Message + "\r\nStack = " + Exc.StackTrace + "\r\nSQL = " + SQLDBCommandString, EventLogEntryType.Error);

                // throw without an argument keeps the original exception and stack trace for the
                // caller.
                throw;
            }
            finally
            {
                // Close connection
                LocalSQLDBConnection.Close();
            }

            // Compute counter of rows
            LastSkemaBegivenhedID = "";

            // First pass: counts runs of equal SkemaBegivenhed_ID. Rows with IDs A, A, B, C, C
            // take Counter from -1 to 2, so the array gets 3 slots and LastIndex is 2.
            foreach (DataRow Row in Fields.Tables[0].Rows)
            {
                SkemaBegivenhedID = Row["SkemaBegivenhed_ID"].ToString();
                // Compared as text, so IDs only need to be equal after ToString.
                if (SkemaBegivenhedID != LastSkemaBegivenhedID)
                {
                    Counter += 1L;
                    LastSkemaBegivenhedID = SkemaBegivenhedID;
                }
            }

            // Sized for every event; kept items are written at the front, so skipped events leave
            // unused slots at the end until the final resize.
            TimeTableItems = new TimetableItem[Counter + 1L];
            // The counting result stays available after Counter is reset to -1.
            LastIndex = (int)Counter;

            // Seeds the per-event values from the first row. On the loop's first pass
            // SkemaBegivenhedID equals LastSkemaBegivenhedID, so the reset block is skipped and
            // these values describe the first event; later events are read inside the loop.
            LastSkemaBegivenhedID = Fields.Tables[0].Rows[0]["SkemaBegivenhed_ID"].ToString();
            SkemaBegivenhedID = Fields.Tables[0].Rows[0]["SkemaBegivenhed_ID"].ToString();
            TempStartTime = Fields.Tables[0].Rows[0]["StartTime"].ToString();
            TempEndTime = Fields.Tables[0].Rows[0]["EndTime"].ToString();
            TempTimeTableDate = Fields.Tables[0].Rows[0]["Dato"].ToString();
            TempTimeTableEndDate = Fields.Tables[0].Rows[0]["EndDate"].ToString();
            // The (int) cast needs a non-NULL integer column.
            TempAdminServerID = (int)Fields.Tables[0].Rows[0]["SkemaBrikkerAdminServers_ID"];
            TempTimeTableID = Fields.Tables[0].Rows[0]["SkemaBegivenhed_ID"].ToString();
            TempTimeTableBlocked = false;
            TempElearningForceURL = "";
            TempLessonNumberStr = "";

            // NULL text columns keep the empty strings from the declarations. Only the event's
            // first row supplies these per-event values; the other rows contribute only to the
            // collected lists.
            if (Fields.Tables[0].Rows[0]["Comments"] != DBNull.Value) { TempComment = Fields.Tables[0].Rows[0]["Comments"].ToString(); }
            if (Fields.Tables[0].Rows[0]["Homework"] != DBNull.Value) { TempHomework = Fields.Tables[0].Rows[0]["Homework"].ToString(); }
            if (Fields.Tables[0].Rows[0]["Label"] != DBNull.Value) { TempLabel = Fields.Tables[0].Rows[0]["Label"].ToString(); }
            if (Fields.Tables[0].Rows[0]["BlockType"] != DBNull.Value) { TempBlockType = Fields.Tables[0].Rows[0]["BlockType"].ToString(); }
            if (Fields.Tables[0].Rows[0]["UMS_Comments"] != DBNull.Value) { TempUmsComment = Fields.Tables[0].Rows[0]["UMS_Comments"].ToString(); }
            if (Fields.Tables[0].Rows[0]["UMS_Homework"] != DBNull.Value) { TempUmsHomework = Fields.Tables[0].Rows[0]["UMS_Homework"].ToString(); }

            // These casts need non-NULL columns of matching type; a NULL throws
            // InvalidCastException.
            TempNumberOfParticipants = (int)Fields.Tables[0].Rows[0]["NumberOfParticipants"];
            TempNumberOfTeachers = (int)Fields.Tables[0].Rows[0]["NumberOfTeachers"];
            TempNumberOfRooms = (int)Fields.Tables[0].Rows[0]["NumberOfRooms"];
            TempNumberOfActivities = (int)Fields.Tables[0].Rows[0]["NumberOfActivities"];
            TempNumberOfCourses = (int)Fields.Tables[0].Rows[0]["NumberOfCourses"];
            // Real dates and times are copied as DateTime; the text Dato and EndDate columns are
            // kept separately.
            TempTimeTableRealDate = (DateTime)Fields.Tables[0].Rows[0]["RealStartDate"];
            TempTimeTableRealEndDate = (DateTime)Fields.Tables[0].Rows[0]["RealEndDate"];
            TempTimeTableRealStartDateTime = (DateTime)Fields.Tables[0].Rows[0]["RealStartDateTime"];
            TempTimeTableRealEndDateTime = (DateTime)Fields.Tables[0].Rows[0]["RealEndDateTime"];
            TempAllowAbsence = (bool)Fields.Tables[0].Rows[0]["AllowAbsence"];
            TempAllDayEvent = (bool)Fields.Tables[0].Rows[0]["AllDayEvent"];
            TempOtherActivity = (bool)Fields.Tables[0].Rows[0]["OtherActivity"];
            TempExamEvent = (bool)Fields.Tables[0].Rows[0]["ExamEvent"];
            TempCensor = (bool)Fields.Tables[0].Rows[0]["Censor"];
            TempIsPrivate = (bool)Fields.Tables[0].Rows[0]["IsPrivate"];
            // A NULL WhenUpdated becomes DateTime.MinValue.
            if (Fields.Tables[0].Rows[0]["WhenUpdated"] != DBNull.Value) { TempWhenUpdated = (DateTime)Fields.Tables[0].Rows[0]["WhenUpdated"]; } else { TempWhenUpdated = DateTime.MinValue; }

            TempVerified = false;
            TempAbsenceStatus = -1;
            TempAbsenceTooLate = -1;

            // Read under the same conditions that added the columns to the SELECT, since asking a
            // DataRow for a missing column throws.
            if (Options.Absence_TooLate && ObjectType == ObjectTypes.Student) { TempAbsenceTooLate = (int)Fields.Tables[0].Rows[0]["TooLate"]; }
            if (Options.Absence_Status && ObjectType == ObjectTypes.Student) { TempAbsenceStatus = (int)Fields.Tables[0].Rows[0]["AbsenceStatus"]; }
            // The column is selected as Verified; the DataRow lookup by "verified" matches because
            // column names are found case-insensitively.
            if (Options.Absence_Verified) { TempVerified = (bool)Fields.Tables[0].Rows[0]["verified"]; }
            if (Options.ELearningForce_URL) { TempElearningForceURL = Fields.Tables[0].Rows[0]["URL"].ToString(); }
            if (Options.InternetBlock)
            {
                // The blocked value is an InternetBlock ID or 0, compared as text.
                if (Fields.Tables[0].Rows[0]["blocked"].ToString() != "0") { TempTimeTableBlocked = true; } else { TempTimeTableBlocked = false; }
            }

            // Counter becomes the write index for kept items and starts again at -1 so the first
            // kept item lands at index 0.
            Counter = -1;

            // Rows
            DataRow CurrentRow = null;

            // Picks the first settings item listing the first row's admin server; the loop repeats
            // this lookup whenever the admin server changes.
            FormatAndContent CurrentFormatAndContent = FormatAndContents.FirstOrDefault(x => x.AdminServerIDs.Contains(TempAdminServerID));

            // _UNDETERMINED means use the settings' language; any other value applies to every
            // event whatever its settings.
            if (Language == LanguageTypes._UNDETERMINED)
            {
                TempLanguageTypes = CurrentFormatAndContent.LanguageID;
            }
            else
            {
                TempLanguageTypes = Language;
            }

            // Chooses the three templates for the object type: Teacher and Employee share the
            // employee templates, Activity and Lecture the activity templates. Any other
            // ObjectType leaves all three empty.
            switch (ObjectType)
            {
                case ObjectTypes.Student:
                    Location_Phrase = CurrentFormatAndContent.StudentLocation;
                    Subject_Phrase = CurrentFormatAndContent.StudentSubject;
                    Teacher_Phrase = CurrentFormatAndContent.StudentTeacher;

                    break;

                case ObjectTypes.Teacher: 
                case ObjectTypes.Employee: 
                    Location_Phrase = CurrentFormatAndContent.EmployeeLocation;
                    Subject_Phrase = CurrentFormatAndContent.EmployeeSubject;
                    Teacher_Phrase = CurrentFormatAndContent.EmployeeTeacher;

                    break;

                case ObjectTypes.Room:
                    Location_Phrase = CurrentFormatAndContent.RoomLocation;
                    Subject_Phrase = CurrentFormatAndContent.RoomSubject;
                    Teacher_Phrase = CurrentFormatAndContent.RoomTeacher;
                    break;

                case ObjectTypes.Activity:
                case ObjectTypes.Lecture:
                    Location_Phrase = CurrentFormatAndContent.ActivityLocation;
                    Subject_Phrase = CurrentFormatAndContent.ActivitySubject;
                    Teacher_Phrase = CurrentFormatAndContent.ActivityTeacher;
                    break;
            }

            // Working copies edited by the *Replace methods; the phrase variables keep the
            // unfilled templates for the next event.
            LocationStr = Location_Phrase;
            SubjectStr = Subject_Phrase;
            TeacherStr = Teacher_Phrase;

            // Used both as the loop bound and to detect the last row for the look-ahead.
            int RowCount = Fields.Tables[0].Rows.Count;

            // Second pass, one row at a time: each row feeds the accumulators, and a row followed
            // by a different SkemaBegivenhed_ID, or by no row, closes its event and emits or skips
            // an item.
            for (int Count = 0; Count < RowCount; Count++)
            {
                CurrentRow = Fields.Tables[0].Rows[Count];

                // Settings are looked up again only when the admin server changes between
                // consecutive rows; rows are sorted by time, not by server, so servers can
                // alternate and repeat the lookup.
                if (oldAdminServerID != (int)CurrentRow["SkemaBrikkerAdminServers_ID"])
                {
                    // The lambda reads CurrentRow when FirstOrDefault evaluates it, which happens
                    // here, so it sees this row.
                    CurrentFormatAndContent = FormatAndContents.FirstOrDefault(x => x.AdminServerIDs.Contains((int)CurrentRow["SkemaBrikkerAdminServers_ID"]));

                    // Language is re-derived because the new settings may carry a different
                    // LanguageID.
                    if (Language == LanguageTypes._UNDETERMINED)
                    {
                        TempLanguageTypes = CurrentFormatAndContent.LanguageID;
                    }
                    else
                    {
                        TempLanguageTypes = Language;
                    }

                    switch (ObjectType)
                    {
                        case ObjectTypes.Student:
                            Location_Phrase = CurrentFormatAndContent.StudentLocation;
                            Subject_Phrase = CurrentFormatAndContent.StudentSubject;
                            Teacher_Phrase = CurrentFormatAndContent.StudentTeacher;

                            break;

                        case ObjectTypes.Teacher:
                        case ObjectTypes.Employee:
                            Location_Phrase = CurrentFormatAndContent.EmployeeLocation;
                            Subject_Phrase = CurrentFormatAndContent.EmployeeSubject;
                            Teacher_Phrase = CurrentFormatAndContent.EmployeeTeacher;

                            break;

                        case ObjectTypes.Room:
                            Location_Phrase = CurrentFormatAndContent.RoomLocation;
                            Subject_Phrase = CurrentFormatAndContent.RoomSubject;
                            Teacher_Phrase = CurrentFormatAndContent.RoomTeacher;
                            break;

                        case ObjectTypes.Activity:
                        case ObjectTypes.Lecture:
                            Location_Phrase = CurrentFormatAndContent.ActivityLocation;
                            Subject_Phrase = CurrentFormatAndContent.ActivitySubject;
                            Teacher_Phrase = CurrentFormatAndContent.ActivityTeacher;
                            break;
                    }

                    // Recorded after the switch so the next row with the same server skips the
                    // lookup.
                    oldAdminServerID = (int)CurrentRow["SkemaBrikkerAdminServers_ID"];
                }

                // True on the first row of every event after the first: SkemaBegivenhedID holds
                // the ID looked ahead from the previous row and LastSkemaBegivenhedID the previous
                // row's ID. The block restarts the template copies and reads the event's per-event
                // values from this row.
                if (SkemaBegivenhedID != LastSkemaBegivenhedID)
                {
                    // Restarts from the current settings' templates, which the admin server check
                    // above has already refreshed for this row.
                    LocationStr = Location_Phrase;
                    SubjectStr = Subject_Phrase;
                    TeacherStr = Teacher_Phrase;

                    // The body is rebuilt for each event from the Body arrays.
                    HugeBody = "";

                    // Option-driven values are reset so an earlier event's value does not carry
                    // into this one when its option is off.
                    TempElearningForceURL = "";
                    TempTimeTableBlocked = false;
                    TempVerified = false;
                    TempAbsenceStatus = -1;

                    TempComment = "";
                    TempHomework = "";
                    TempLabel = "";
                    TempBlockType = "";
                    TempUmsComment = "";
                    TempUmsHomework = "";
                    TempLessonNumberStr = "";

                    // As for the seed row, NULL columns leave these values empty.
                    if (CurrentRow["Comments"] != DBNull.Value) { TempComment = CurrentRow["Comments"].ToString(); }
                    if (CurrentRow["Homework"] != DBNull.Value) { TempHomework = CurrentRow["Homework"].ToString(); }
                    if (CurrentRow["Label"] != DBNull.Value) { TempLabel = CurrentRow["Label"].ToString(); }
                    if (CurrentRow["BlockType"] != DBNull.Value) { TempBlockType = CurrentRow["BlockType"].ToString(); }
                    if (CurrentRow["UMS_Comments"] != DBNull.Value) { TempUmsComment = CurrentRow["UMS_Comments"].ToString(); }
                    if (CurrentRow["UMS_Homework"] != DBNull.Value) { TempUmsHomework = CurrentRow["UMS_Homework"].ToString(); }

                    // Start and end times are taken as text from this first row of the event.
                    TempStartTime = CurrentRow["StartTime"].ToString();
                    TempEndTime = CurrentRow["EndTime"].ToString();
                    TempTimeTableDate = CurrentRow["Dato"].ToString();
                    TempTimeTableEndDate = CurrentRow["EndDate"].ToString();
                    // The admin server of the event's first row is stored in the item's
                    // AdminServerId.
                    TempAdminServerID = (int)CurrentRow["SkemaBrikkerAdminServers_ID"];
                    TempTimeTableID = CurrentRow["SkemaBegivenhed_ID"].ToString();

                    TempNumberOfParticipants = (int)CurrentRow["NumberOfParticipants"];
                    TempNumberOfTeachers = (int)CurrentRow["NumberOfTeachers"];
                    TempNumberOfRooms = (int)CurrentRow["NumberOfRooms"];
                    TempNumberOfActivities = (int)CurrentRow["NumberOfActivities"];
                    TempNumberOfCourses = (int)CurrentRow["NumberOfCourses"];
                    TempTimeTableRealDate = (DateTime)CurrentRow["RealStartDate"];
                    TempTimeTableRealEndDate = (DateTime)CurrentRow["RealEndDate"];
                    TempTimeTableRealStartDateTime = (DateTime)CurrentRow["RealStartDateTime"];
                    TempTimeTableRealEndDateTime = (DateTime)CurrentRow["RealEndDateTime"];
                    TempAllowAbsence = (bool)CurrentRow["AllowAbsence"];
                    TempAllDayEvent = (bool)CurrentRow["AllDayEvent"];
                    TempOtherActivity = (bool)CurrentRow["OtherActivity"];
                    TempExamEvent = (bool)CurrentRow["ExamEvent"];
                    TempCensor = (bool)CurrentRow["Censor"];
                    TempIsPrivate = (bool)CurrentRow["IsPrivate"];

                    if (CurrentRow["WhenUpdated"] != DBNull.Value) { TempWhenUpdated = (DateTime)CurrentRow["WhenUpdated"]; } else { TempWhenUpdated = DateTime.MinValue; }

                    // Same column conditions as for the seed row before the loop.
                    if (Options.Absence_TooLate && ObjectType == ObjectTypes.Student) { TempAbsenceTooLate = (int)CurrentRow["TooLate"]; }
                    if (Options.Absence_Status && ObjectType == ObjectTypes.Student) { TempAbsenceStatus = (int)CurrentRow["AbsenceStatus"]; }
                    if (Options.Absence_Verified) { TempVerified = (bool)CurrentRow["verified"]; }
                    if (Options.ELearningForce_URL) { TempElearningForceURL = CurrentRow["URL"].ToString(); }

                    if (Options.InternetBlock)
                    {
                        // Any blocked value other than "0" marks the event as blocked.
                        if (CurrentRow["blocked"].ToString() != "0") { TempTimeTableBlocked = true; } else { TempTimeTableBlocked = false; }
                    }
                }

                // Records this row's ID so the look-ahead below can tell whether the next row
                // starts a new event.
                LastSkemaBegivenhedID = SkemaBegivenhedID;

                //Add - all
                switch (ObjectType)
                {
                    // The object type chooses which Include flags gate collection; all variants
                    // fill the same Subject, Location and Teacher arrays.
                    case ObjectTypes.Student:
                        StudentAdd(CurrentRow, CurrentFormatAndContent); break;
                    // Teacher and Employee rows share the employee flags.
                    case ObjectTypes.Teacher:
                    case ObjectTypes.Employee:
                        EmployeeAdd(CurrentRow, CurrentFormatAndContent); break;
                    case ObjectTypes.Room:
                        RoomAdd(CurrentRow, CurrentFormatAndContent); break;
                    // Activity and Lecture rows share the activity flags.
                    case ObjectTypes.Activity:
                    case ObjectTypes.Lecture:
                        ActivityAdd(CurrentRow, CurrentFormatAndContent); break;
                }


                // Add to Body
                BodyAdd(CurrentRow, CurrentFormatAndContent);

                // End last round
                if (Count == RowCount - 1)
                {
                    // After the last row the look-ahead ID is the empty string, which differs from
                    // any non-empty ID, so the final event is always closed.
                    SkemaBegivenhedID = "";
                }
                else
                {
                    // Looks one row ahead; this value also acts as the current ID in the next
                    // iteration's reset test.
                    SkemaBegivenhedID = Fields.Tables[0].Rows[Count + 1]["SkemaBegivenhed_ID"].ToString();
                }
                // If not the same do other stuff
                if (SkemaBegivenhedID != LastSkemaBegivenhedID)
                {
                    // Reset before the *Replace call so ConcatStr marks only the targets that
                    // receive values for this event.
                    SubjectStringEmpty = true;
                    LocationStringEmpty = true;
                    BodyStringEmpty = true;
                    TeacherStringEmpty = true;

                    // Scratch string for parts whose trailing newline depends on whether they are
                    // empty.
                    string BodyPart = "";

                    //Replace - all
                    switch (ObjectType)
                    {
                        // Fills the working template copies from the arrays collected across all
                        // of the event's rows.
                        case ObjectTypes.Student:
                            StudentReplace(ref SubjectStr, ref LocationStr, ref TeacherStr, CurrentFormatAndContent); break;
                        case ObjectTypes.Teacher:
                        case ObjectTypes.Employee:
                            EmployeeReplace(ref SubjectStr, ref LocationStr, ref TeacherStr, CurrentFormatAndContent); break;
                        case ObjectTypes.Room:
                            RoomReplace(ref SubjectStr, ref LocationStr, ref TeacherStr, CurrentFormatAndContent); break;
                        case ObjectTypes.Activity:
                        case ObjectTypes.Lecture:
                            ActivityReplace(ref SubjectStr, ref LocationStr, ref TeacherStr, CurrentFormatAndContent); break;
                    }

                    // Replace meta body strings
                    TempLessonNumberStr = ConcatBodyStr(BodyLektionsnummer, BodyLektionsnummerCounter, BodyType.LessonNumber, TempLanguageTypes, Prefix);

                    // Room
                    if (CurrentFormatAndContent.ShowRoom)
                    {
                        // Body parts are appended in a fixed order: room, label, block type,
                        // activity, activity description, short description, course, course
                        // description, level, lesson number, teachers, comments, homework. Each
                        // part is empty unless its Show flag is set and values were collected.
                        HugeBody = HugeBody + ConcatBodyStr(BodyRoom, BodyRoomCounter, BodyType.Room, TempLanguageTypes, Prefix);
                    }

                    // Label
                    if (CurrentFormatAndContent.ShowLabel)
                    {
                        // Labels show in the body only when ShowLabel is set, though BodyAdd
                        // collects them under the same flag.
                        HugeBody = HugeBody + ConcatBodyStr(BodyLabel, BodyLabelCounter, BodyType.Label, TempLanguageTypes, Prefix);
                    }

                    // Blocktype
                    if (CurrentFormatAndContent.ShowBlockType)
                    {
                        HugeBody = HugeBody + ConcatBodyStr(BodyBlockType, BodyBlockTypeCounter, BodyType.BlockType, TempLanguageTypes, Prefix);
                    }

                    // Activity
                    if (CurrentFormatAndContent.ShowActivity)
                    {
                        // ShowActivity decides display only; the values were collected regardless
                        // for the item's Activity property.
                        HugeBody = HugeBody + ConcatBodyStr(BodyActivity, BodyActivityCounter, BodyType.Activity, TempLanguageTypes, Prefix);
                    }

                    // Activity description
                    if (CurrentFormatAndContent.ShowActivityDescription)
                    {
                        HugeBody = HugeBody + ConcatBodyStr(BodyActivityDescription, BodyActivityDescriptionCounter, BodyType.ActivityDescription, TempLanguageTypes, Prefix);
                    }

                    // Activity short description
                    if (CurrentFormatAndContent.ShowActivityShortDescription)
                    {
                        HugeBody = HugeBody + ConcatBodyStr(BodyActivityShortDescription, BodyActivityShortDescriptionCounter, BodyType.ActivityShortDescription, TempLanguageTypes, Prefix);
                    }

                    // Course
                    if (CurrentFormatAndContent.ShowCourse)
                    {
                        // Course lines follow the activity lines.
                        HugeBody = HugeBody + ConcatBodyStr(BodyCourse, BodyCourseCounter, BodyType.Course, TempLanguageTypes, Prefix);
                    }

                    // Course description
                    if (CurrentFormatAndContent.ShowCourseDescription)
                    {
                        HugeBody = HugeBody + ConcatBodyStr(BodyCourseDescription, BodyCourseDescriptionCounter, BodyType.CourseDescription, TempLanguageTypes, Prefix);
                    }

                    // Course level
                    if (CurrentFormatAndContent.ShowCourseLevel)
                    {
                        HugeBody = HugeBody + ConcatBodyStr(BodyCourseLevel, BodyCourseLevelCounter, BodyType.CourseLevel, TempLanguageTypes, Prefix);
                    }

                    // Lesson number
                    if (CurrentFormatAndContent.ShowLessonNumber)
                    {
                        // Reuses the string computed above, which is also stored in the item's
                        // LessonNumberStr.
                        HugeBody += TempLessonNumberStr;
                    }

                    // Teacher
                    if (CurrentFormatAndContent.ShowTeachers)
                    {
                        // Teachers, comments and homework each end with Environment.NewLine after
                        // their own <br> lines, unlike the earlier parts.
                        BodyPart = ConcatBodyStr(BodyTeacher, BodyTeacherCounter, BodyType.Teacher, TempLanguageTypes, Prefix);

                        if (!string.IsNullOrEmpty(BodyPart))
                        {
                            HugeBody = HugeBody + BodyPart + Environment.NewLine;
                        }
                    }

                    // Comments
                    if (CurrentFormatAndContent.ShowComments)
                    {
                        // Row comments are rendered first, then the UMS comment.
                        BodyPart = ConcatBodyStr(BodyComments, BodyCommentsCounter, BodyType.Comments, TempLanguageTypes, Prefix);

                        if (!string.IsNullOrEmpty(BodyPart))
                        {
                            HugeBody = HugeBody + BodyPart + Environment.NewLine;
                        }

                        // Add a UMS comments
                        bool UmsPrefix = Prefix;

                        // When the event has both row comments and a UMS comment, a space is
                        // inserted and the UMS comment is written without a label: with Prefix on
                        // in English, comments {"Bring book"} and UMS comment "Moved" give
                        // "Comment: Bring book<br>", a newline, " Moved<br>" and a newline.
                        if (BodyCommentsCounter > 0 & !string.IsNullOrEmpty(TempUmsComment))
                        {
                            HugeBody += " ";
                            UmsPrefix = false;
                        }

                        // A one-element array with Counter 1; an empty UMS comment yields the
                        // empty string and nothing is appended.
                        BodyPart = ConcatBodyStr(new string[] { TempUmsComment }, 1, BodyType.UMS_Comments, TempLanguageTypes, UmsPrefix);

                        if (!string.IsNullOrEmpty(BodyPart))
                        {
                            HugeBody = HugeBody + BodyPart + Environment.NewLine;
                        }

                    }

                    // Homework
                    if (CurrentFormatAndContent.ShowHomework)
                    {
                        // Row homework is rendered first, then the UMS homework.
                        BodyPart = ConcatBodyStr(BodyHomework, BodyHomeworkCounter, BodyType.Homework, TempLanguageTypes, Prefix);

                        if (!string.IsNullOrEmpty(BodyPart))
                        {
                            HugeBody = HugeBody + BodyPart + Environment.NewLine;
                        }

                        // Add a UMS homework
                        bool UmsPrefix = Prefix;
                        // Same rule for homework: the UMS homework follows row homework
                        // unlabelled, or stands alone with its label when there is none.
                        if (BodyHomeworkCounter > 0 & !string.IsNullOrEmpty(TempUmsHomework))
                        {
                            HugeBody += " ";
                            UmsPrefix = false;
                        }

                        // The UMS_HomeWork value of the event's first row is the only UMS homework
                        // used.
                        BodyPart = ConcatBodyStr(new string[] { TempUmsHomework }, 1, BodyType.UMS_Homework, TempLanguageTypes, UmsPrefix);

                        if (!string.IsNullOrEmpty(BodyPart))
                        {
                            HugeBody = HugeBody + BodyPart + Environment.NewLine;
                        }
                    }

                    // Only the subject is trimmed of spaces, removing gaps left around
                    // placeholders that resolved to nothing; "<Course> <Room>" with no rooms
                    // becomes "Math" rather than "Math ".
                    if (SubjectStr == null) { SubjectStr = ""; } else { SubjectStr = SubjectStr.Trim(' '); }
                    // Location and teacher text are used untrimmed.
                    if (TeacherStr == null) { TeacherStr = ""; }
                    if (LocationStr == null) { LocationStr = ""; }

                    // An all-day event takes its subject from the event's Comments value when no
                    // subject placeholder produced anything, otherwise from the filled subject
                    // template.
                    if (TempAllDayEvent)
                    {
                        if (SubjectStringEmpty) { AllDaySubject = TempComment; } else { AllDaySubject = SubjectStr; }
                    }

                    // Non-all-day events are always kept; an all-day event is kept only with a
                    // non-empty subject. A skipped event's collected values are still cleared by
                    // Initvars below.
                    if (!string.IsNullOrEmpty(AllDaySubject) || !TempAllDayEvent)
                    {
                        // Advances only for kept items, so they are packed from index 0.
                        Counter += 1L;

                        // Stores the item at the next packed index; Activity, the descriptions and
                        // Room are rendered without labels but keep their <br> endings, e.g. Room
                        // "101 - Lab<br>".
                        var newTimetableItem = TimeTableItems[Counter] = new TimetableItem()
                        {
                            FormatAndContent_ID = CurrentFormatAndContent.ID,
                            LanguageID = CurrentFormatAndContent.LanguageID,
                            Color = CurrentFormatAndContent.Color,
                            SetCategory = CurrentFormatAndContent.SetCategory,
                            WhenUpdatedNotifyInterval = CurrentFormatAndContent.WhenUpdatedNotifyInterval,
                            TimeTableDate = TempTimeTableDate, 
                            TimeTableEndDate = TempTimeTableEndDate,
                            TimeTableRealDate = TempTimeTableRealDate, 
                            TimeTableRealEndDate = TempTimeTableRealEndDate,
                            TimeTableRealStartDateTime = TempTimeTableRealStartDateTime,
                            TimeTableRealEndDateTime = TempTimeTableRealEndDateTime,
                            StartTime = TempStartTime, 
                            EndTime = TempEndTime,
                            Subject = SubjectStr, 
                            Location = LocationStr, 
                            Teacher = TeacherStr, 
                            Body = HugeBody,
                            AdminServerId = TempAdminServerID, 
                            TimetableId = TempTimeTableID,
                            LessonNumberStr = TempLessonNumberStr,
                            Activity = ConcatBodyStr(BodyActivity, BodyActivityCounter, BodyType.Activity, TempLanguageTypes, false),
                            ActivityDescription = ConcatBodyStr(BodyActivityDescription, BodyActivityDescriptionCounter, BodyType.ActivityDescription, TempLanguageTypes, false),
                            ActivityShortDescription = ConcatBodyStr(BodyActivityShortDescription, BodyActivityShortDescriptionCounter, BodyType.ActivityShortDescription, TempLanguageTypes, false),
                            TimeTableBlocked = TempTimeTableBlocked, 
                            ElearningForceURL = TempElearningForceURL,
                            Homework = TempHomework,
                            Comment = TempComment,
                            Label = TempLabel,
                            BlockType = TempBlockType,
                            Room = ConcatBodyStr(BodyRoom, BodyRoomCounter, BodyType.Room, TempLanguageTypes, false),
                            UmsHomework = TempUmsHomework,
                            UmsComment = TempUmsComment,
                            Verified = TempVerified, AbsenceStatus = TempAbsenceStatus, AbsenceTooLate = TempAbsenceTooLate, 
                            AllowAbsence = TempAllowAbsence, AllDayEvent = TempAllDayEvent, OtherActivity = TempOtherActivity, ExamEvent = TempExamEvent, Censor = TempCensor, IsPrivate = TempIsPrivate,
                            MultipleDayEvent = false,
                            NumberOfParticipants = TempNumberOfParticipants,
                            NumberOfTeachers = TempNumberOfTeachers,
                            NumberOfRooms = TempNumberOfRooms,
                            NumberOfActivities = TempNumberOfActivities,
                            NumberOfCourses = TempNumberOfCourses,
                            WhenUpdated = TempWhenUpdated
                        };

                        // With ShowComments on and no subject placeholder content, the Comments
                        // value replaces the subject; for an all-day event the line below then
                        // sets AllDaySubject instead.
                        if (CurrentFormatAndContent.ShowComments & SubjectStringEmpty) { newTimetableItem.Subject =  TempComment; }

                        // The literal color "(No category)" turns category setting off for this
                        // item.
                        if (CurrentFormatAndContent.Color == "(No category)") //Empty
                        {
                            newTimetableItem.SetCategory = false;
                        }

                        // The all-day subject takes precedence over every earlier subject choice.
                        if (TempAllDayEvent) { newTimetableItem.Subject =  AllDaySubject; }

                        // Compared as text from the Dato and EndDate columns; any difference marks
                        // the item as spanning several days.
                        if (TempTimeTableDate != TempTimeTableEndDate)
                        { newTimetableItem.MultipleDayEvent =  true; }


                        // NoSubject is set only for Danish and the two English languages; other
                        // languages leave it unset. An empty subject arises when every subject
                        // placeholder resolved to nothing and no comment filled in.
                        if (newTimetableItem.Subject == "")
                        {
                            switch (newTimetableItem.LanguageID)
                            {
                                case LanguageTypes.Danish:
                                    newTimetableItem.NoSubject =  "Intet emne"; break;
                                case LanguageTypes.English_UnitedKingdom:
                                case LanguageTypes.English_UnitedStates:
                                    newTimetableItem.NoSubject =  "No subject"; break;
                            }
                        }
                    }
                    else
                    {
                        // Skipped events take no slot because Counter was not advanced.
                        SkippedCount++;
                    }

                    // Clears every accumulator and counter for the next event, whether this one
                    // was kept or skipped.
                    Initvars();
                    
                    // TeacherStr and HugeBody are cleared here; SubjectStr and LocationStr are
                    // reset when the next event starts.
                    TeacherStr = "";
                    HugeBody = "";
                }
            }

            // The finally block already closed the connection; Close on a closed SqlConnection has
            // no effect.
            LocalSQLDBConnection.Close();

            // Shrinks the array to the kept items, which sit at the front: with 5 events of which
            // 2 were skipped, LastIndex is 4 and the new length is 4 - 2 + 1 = 3; with all skipped
            // the length is 0 and the result becomes null.
            if (SkippedCount > 0) { Array.Resize(ref TimeTableItems, LastIndex - SkippedCount + 1); if (TimeTableItems.Length == 0) { TimeTableItems = null; } }

            // TempAllDayEvent belongs to the last event processed, so this throws only when that
            // event was all-day and no item was kept.
            if (TempAllDayEvent && TimeTableItems == null)
            { throw new Exception("Try to include comments in body of appointments"); }

            // Without skips the array is returned at its full counted size, one item per event.
            return TimeTableItems;
        }

        /// <summary>
        /// Empties every accumulator array in place through ResetArrays and zeroes every counter,
        /// so the next event starts with nothing collected and the duplicate checks see no earlier
        /// values. TimeTable calls it once per closed event.
        /// </summary>
        public void Initvars()
        {
            // Each array is reassigned to the same instance ResetArrays cleared, keeping its 10001
            // slots.
            SubjectActivity = ResetArrays(SubjectActivity);
            SubjectActivityDescription = ResetArrays(SubjectActivityDescription);
            SubjectActivityShortDescription = ResetArrays(SubjectActivityShortDescription);
            SubjectCourse = ResetArrays(SubjectCourse);
            SubjectCourseDescription = ResetArrays(SubjectCourseDescription);
            SubjectTeacherName = ResetArrays(SubjectTeacherName);
            SubjectTeacherInitials = ResetArrays(SubjectTeacherInitials);
            SubjectRoom = ResetArrays(SubjectRoom);
            SubjectRoomName = ResetArrays(SubjectRoomName);
            SubjectComments = ResetArrays(SubjectComments);
            SubjectHomework = ResetArrays(SubjectHomework);
            SubjectLabel = ResetArrays(SubjectLabel);
            SubjectBlockType = ResetArrays(SubjectBlockType);

            // Location arrays are cleared the same way.
            LocationActivity = ResetArrays(LocationActivity);
            LocationActivityDescription = ResetArrays(LocationActivityDescription);
            LocationActivityShortDescription = ResetArrays(LocationActivityShortDescription);
            LocationCourse = ResetArrays(LocationCourse);
            LocationCourseDescription = ResetArrays(LocationCourseDescription);
            LocationTeacherName = ResetArrays(LocationTeacherName);
            LocationTeacherInitials = ResetArrays(LocationTeacherInitials);
            LocationRoom = ResetArrays(LocationRoom);
            LocationRoomName = ResetArrays(LocationRoomName);
            LocationComments = ResetArrays(LocationComments);
            LocationHomework = ResetArrays(LocationHomework);
            LocationLabel = ResetArrays(LocationLabel);
            LocationBlockType = ResetArrays(LocationBlockType);

            TeacherActivity = ResetArrays(TeacherActivity);
            TeacherActivityDescription = ResetArrays(TeacherActivityDescription);
            TeacherActivityShortDescription = ResetArrays(TeacherActivityShortDescription);
            TeacherCourse = ResetArrays(TeacherCourse);
            TeacherCourseDescription = ResetArrays(TeacherCourseDescription);
            TeacherName = ResetArrays(TeacherName);
            TeacherInitials = ResetArrays(TeacherInitials);
            TeacherRoom = ResetArrays(TeacherRoom);
            TeacherRoomName = ResetArrays(TeacherRoomName);
            TeacherComments = ResetArrays(TeacherComments);
            TeacherHomework = ResetArrays(TeacherHomework);
            TeacherLabel = ResetArrays(TeacherLabel);
            TeacherBlockType = ResetArrays(TeacherBlockType);

            // The Activity arrays are cleared along with the rest.
            ActivityActivity = ResetArrays(ActivityActivity);
            ActivityActivityDescription = ResetArrays(ActivityActivityDescription);
            ActivityActivityShortDescription = ResetArrays(ActivityActivityShortDescription);
            ActivityCourse = ResetArrays(ActivityCourse);
            ActivityCourseDescription = ResetArrays(ActivityCourseDescription);
            ActivityName = ResetArrays(ActivityName);
            ActivityInitials = ResetArrays(ActivityInitials);
            ActivityRoom = ResetArrays(ActivityRoom);
            ActivityRoomName = ResetArrays(ActivityRoomName);
            ActivityComments = ResetArrays(ActivityComments);
            ActivityHomework = ResetArrays(ActivityHomework);
            ActivityLabel = ResetArrays(ActivityLabel);
            ActivityBlockType = ResetArrays(ActivityBlockType);

            // Counter - Subject
            SubjectActivityCounter = 0;
            SubjectActivityDescriptionCounter = 0;
            SubjectActivityShortDescriptionCounter = 0;
            SubjectCourseCounter = 0;
            SubjectCourseDescriptionCounter = 0;
            SubjectTeacherNameCounter = 0;
            SubjectTeacherInitialsCounter = 0;
            SubjectRoomCounter = 0;
            SubjectRoomNameCounter = 0;
            SubjectCommentsCounter = 0;
            SubjectHomeworkCounter = 0;
            SubjectLabelCounter = 0;
            SubjectBlockTypeCounter = 0;

            // Counter - Location
            LocationActivityCounter = 0;
            LocationActivityDescriptionCounter = 0;
            LocationActivityShortDescriptionCounter = 0;
            LocationCourseCounter = 0;
            LocationCourseDescriptionCounter = 0;
            LocationTeacherNameCounter = 0;
            LocationTeacherInitialsCounter = 0;
            LocationRoomCounter = 0;
            LocationRoomNameCounter = 0;
            LocationCommentsCounter = 0;
            LocationHomeworkCounter = 0;
            LocationLabelCounter = 0;
            LocationBlockTypeCounter = 0;

            // Counter - Teacher
            TeacherActivityCounter = 0;
            TeacherActivityDescriptionCounter = 0;
            TeacherActivityShortDescriptionCounter = 0;
            TeacherCourseCounter = 0;
            TeacherCourseDescriptionCounter = 0;
            TeacherNameCounter = 0;
            TeacherInitialsCounter = 0;
            TeacherRoomCounter = 0;
            TeacherRoomNameCounter = 0;
            TeacherCommentsCounter = 0;
            TeacherHomeworkCounter = 0;
            TeacherLabelCounter = 0;
            TeacherBlockTypeCounter = 0;

            // Counter - Activity
            ActivityActivityCounter = 0;
            ActivityActivityDescriptionCounter = 0;
            ActivityActivityShortDescriptionCounter = 0;
            ActivityCourseCounter = 0;
            ActivityCourseDescriptionCounter = 0;
            ActivityNameCounter = 0;
            ActivityInitialsCounter = 0;
            ActivityRoomCounter = 0;
            ActivityRoomNameCounter = 0;
            ActivityCommentsCounter = 0;
            ActivityHomeworkCounter = 0;
            ActivityLabelCounter = 0;
            ActivityBlockTypeCounter = 0;

            
            // Meta info
            BodyActivity = ResetArrays(BodyActivity);
            BodyActivityDescription = ResetArrays(BodyActivityDescription);
            BodyActivityShortDescription = ResetArrays(BodyActivityShortDescription);
            BodyCourse = ResetArrays(BodyCourse);
            BodyCourseDescription = ResetArrays(BodyCourseDescription);
            BodyTeacher = ResetArrays(BodyTeacher);
            BodyLektionsnummer = ResetArrays(BodyLektionsnummer);
            BodyComments = ResetArrays(BodyComments);
            BodyCourseLevel = ResetArrays(BodyCourseLevel);
            BodyHomework = ResetArrays(BodyHomework);
            BodyLabel = ResetArrays(BodyLabel);
            BodyBlockType = ResetArrays(BodyBlockType);
            BodyRoom = ResetArrays(BodyRoom);

            // Zeroing the counters matters as much as clearing the arrays, since the next stored
            // value goes to index Counter and ConcatStr reads up to it.
            BodyActivityCounter = 0;
            BodyActivityDescriptionCounter = 0;
            BodyActivityShortDescriptionCounter = 0;
            BodyCourseCounter = 0;
            BodyCourseDescriptionCounter = 0;
            BodyTeacherCounter = 0;
            BodyLektionsnummerCounter = 0;
            BodyCommentsCounter = 0;
            BodyCourseLevelCounter = 0;
            BodyHomeworkCounter = 0;
            BodyLabelCounter = 0;
            BodyBlockTypeCounter = 0;
            BodyRoomCounter = 0;
        }

        /// <summary>
        /// Sets entries to null from index 0 until the first null and returns the same array
        /// instance. Values are always stored contiguously from index 0, so the first null marks
        /// the end of the used part; {"A", "B", null, ...} is cleared in two writes and stops at
        /// index 2. Reusing arrays avoids allocating new ones for every event.
        /// </summary>
        public static string[] ResetArrays(string[] Str)
        {
            //Setting strings to empty;

            for (int Count = 0; Count < TimeTableMaxArrSize; Count++)
            {
                // Stopping at the first null keeps the cost proportional to the number of stored
                // values rather than the array size.
                if (Str[Count] == null) { break; }
                Str[Count] = null;
            }

            // Returning the same instance lets callers write the assignment form used in Initvars
            // without changing which array a field refers to.
            return Str;
        }
    }
}

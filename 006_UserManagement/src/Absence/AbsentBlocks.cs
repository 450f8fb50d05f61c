/*
 * Plain data holders for an absence period: optional start and end times, three lists of owned
 * text messages, a status code and three flags, with no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UMS.Common.Absence;

namespace UserManagement.Absence
{
    public class Message
    {
        public int ID { get; set; }
        public string message { get; set; }
        public string Owner { get; set; }
    }


    public class AbsentBlocks
    {
        /// <summary>
        /// Both ends are nullable, so either bound of the period may be left unset.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// The message lists start empty rather than null, so they can be appended to without a
        /// null check unless a caller assigns null.
        /// </summary>
        public List<Message> StudentReasons { get; set; } = new List<Message>();
        public List<Message> Absence_Notes { get; set; } = new List<Message>();
        public List<Message> Absence_AdminAbsentNotices { get; set; } = new List<Message>();
        public AbsenceCodes Status { get; set; }
        public bool AppendTeacherNoteToStudentReason { get; set; }
        public bool OverwriteStudentReason { get; set; }
        public bool WriteBackDefaultReason { get; set; }
    }
}

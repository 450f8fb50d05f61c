/*
 * Loads picture library definitions from the database, scans each library folder for .jpg and
 * .jpeg files, and matches those files to users so that new or changed pictures can be found.
 * FillLibrary is the entry point. It skips libraries that are already cached; otherwise
 * FillPicturesLists reads one PictureLibrary per configured path, scans its folder through
 * GetPictures with the library's stored credentials, and, for custom key columns, loads a
 * user-to-value map from the Students table. The employee and student lists are the shared state
 * that GetUpdatedPictures and GetPicture later search, so a library has to be filled before
 * lookups against it can match. Both lookups build a file name from a user's name, SSN or mapped
 * value and compare it, ignoring case, with the scanned file names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Win32.SafeHandles;
using UMS.Common;
using UMS.Common.Impersonation;

namespace UserManagement
{
    public class PictureLibraryCls
    {
        /// <summary>
        /// Cached student libraries. Each entry stands for one path of a library, so one library ID
        /// can appear several times.
        /// </summary>
        public List<PictureLibrary> StudentPictures;
        /// <summary>
        /// Cached employee libraries, held the same way. GetUpdatedPictures and GetPicture search
        /// them for the Employee type.
        /// </summary>
        public List<PictureLibrary> EmployeePictures;
        /// <summary>
        /// Supplies the SQL connection, command timeout, password decryption and log writer used by
        /// every method here.
        /// </summary>
        public UserManagement UserManagement;

        public PictureLibraryCls(UserManagement UserManagement)
        {
            StudentPictures = new List<PictureLibrary>();
            EmployeePictures = new List<PictureLibrary>();
            this.UserManagement = UserManagement;
        }


        /// <summary>
        /// Fills a library at most once per user type. An ID of 0 means no library and returns at
        /// once, and an ID already in the list for that type is not read again. For any type other
        /// than Employee or Student there is no cache check, so FillPicturesLists runs on every
        /// call but stores nothing.
        /// </summary>
        public async Task FillLibrary(UserTypes UserType, int LibraryID)
        {
            if (LibraryID == 0)
                return;

            switch (UserType)
            {
                case UserTypes.Employee:
                    if (EmployeePictures.Find(x => x.ID == LibraryID) != null)
                        return;
                    break;
                case UserTypes.Student:
                    if (StudentPictures.Find(x => x.ID == LibraryID) != null)
                        return;
                    break;
                default:
                    break;
            }

            await FillPicturesLists(LibraryID, UserType);
        }

        private async Task FillPicturesLists(int ID, UserTypes LibraryType)
        {
            try
            {
                // The query returns one row per path of the library, ordered by path and then
                // field, so the entries are appended in path order.
                using (SqlDataReader Reader = await new SqlCommand($@"
Select Distinct PictureLibraries.ID, PictureLibraries.StudentsTableField2Use, PictureLibraryPaths.ID As PictureLibraryPaths_ID, PictureLibraryPaths.PictureLibraryPath 
, PictureLibraries.UserName, PictureLibraries.Password, PictureLibraries.Domain 
From PictureLibraries
Join PictureLibraryPaths On (PictureLibraries.ID = PictureLibraryPaths.PictureLibraries_ID) 
Where 
(PictureLibraries.ID = {ID}) 
Order By PictureLibraryPath, StudentsTableField2Use
", UserManagement.SQLDBConnection)
                { CommandTimeout = UserManagement.CommandTimeOut }.ExecuteReaderAsync())
                {
                    if (Reader.HasRows)
                    {
                        while (Reader.Read())
                        {
                            PictureLibrary PictureLibrary = new PictureLibrary
                            {
                                ID = (int)Reader["ID"],
                                PictureLibraryPaths_ID = (int)Reader["PictureLibraryPaths_ID"],
                                Path = Reader["PictureLibraryPath"].ToString(),
                                Field2Use = Reader["StudentsTableField2Use"].ToString(),
                                Username = Reader["UserName"].ToString(),
                                Password = UserManagement.GetDecryptedValue(Reader["Password"].ToString()),
                                Domain = Reader["Domain"].ToString()
                            };

                            // For a type other than Employee or Student, the row is read and then
                            // dropped.
                            switch (LibraryType)
                            {
                                case UserTypes.Employee:
                                    EmployeePictures.Add(PictureLibrary);
                                    break;
                                case UserTypes.Student:
                                    StudentPictures.Add(PictureLibrary);
                                    break;
                            }
                        }
                        // The reader is closed before the scans because the SqlDataAdapter below
                        // uses the same connection. Without MARS, a connection allows only one
                        // open reader at a time.
                        Reader.Close();

                        // Get Library Pictures
                        List<PictureLibrary> PictureLibraryList = LibraryType switch
                        {
                            UserTypes.Employee => EmployeePictures,
                            UserTypes.Student => StudentPictures,
                            _ => new List<PictureLibrary>(),
                        };

                        // Filtering on ID picks only this library's entries, even when the list
                        // already holds other libraries. Entries with a blank path stay cached but
                        // are never scanned, so they have no pictures.
                        foreach (PictureLibrary Item in
                            PictureLibraryList.FindAll(x => x.ID == ID && !string.IsNullOrWhiteSpace(x.Path)))
                        {
                            GetPictures(Item);

                            // For username, studienr and ssn the key comes straight from the
                            // caller's row or arguments. Any other value names a Students column
                            // whose values must first be loaded into DBRowsDic.
                            switch (Item.Field2Use.ToLower())
                            {
                                case "username":
                                case "studienr":
                                case "ssn":
                                    break;
                                default:
                                    // Quotes the column name in brackets and doubles any ], so the
                                    // name stays a single identifier in the SQL text.
                                    string Column = "[" + Item.Field2Use.Replace("]", "]]") + "]";
                                    // Selects every student of this user type that has a non-empty
                                    // value in that column, pairing StudieNr (returned as
                                    // UserName) with the value. The query runs once per path entry
                                    // of the library.
                                    string Query = $@"
Select Distinct StudieNr As UserName, {Column}
From Students
Where
(IsNull({Column}, '') <> '')
And (UserTypes_ID = {(int)LibraryType})
Order By UserName
";

                                    DataSet StudentsDataSet = new DataSet();
                                    SqlDataAdapter StudentsSQLDA = new SqlDataAdapter(Query, UserManagement.SQLDBConnection)
                                    { SelectCommand = { CommandTimeout = UserManagement.CommandTimeOut } };
                                    StudentsSQLDA.Fill(StudentsDataSet);

                                    // The value is read by the unquoted column name, which is the
                                    // name SQL Server gives the result column.
                                    Item.DBRowsDic = (from dr in StudentsDataSet.Tables[0].Rows.Cast<DataRow>()
                                                      select new PictureLibrary.DBItem
                                                      {
                                                          Username = dr["UserName"].ToString(),
                                                          Value = dr[Item.Field2Use].ToString()
                                                      }).ToList();
                                    break;
                            }
                        }
                    }
                    else
                        Reader.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure while filling ends up here and is logged, including a failed logon,
                // because GetPictures throws Win32Exception when LogonUser fails.
                UserManagement.Write2LogFile("Error - ", ex.Message, false);

                // Drop the incomplete library, so the next FillLibrary fills it again
                if (LibraryType == UserTypes.Employee)
                    EmployeePictures.RemoveAll(x => x.ID == ID);
                else if (LibraryType == UserTypes.Student)
                    StudentPictures.RemoveAll(x => x.ID == ID);
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, LogonType dwLogonType, LogonProvider dwLogonProvider, out SafeAccessTokenHandle phToken);

        /// <summary>
        /// Scans one entry's folder using the stored credentials, or the current process identity
        /// when no username is set, and appends every .jpg and .jpeg file found to Pictures.
        /// </summary>
        private void GetPictures(PictureLibrary PictureLibrary)
        {
            SafeAccessTokenHandle safeAccessTokenHandle;

            if (!string.IsNullOrWhiteSpace(PictureLibrary.Username))
            {
                bool returnValue = LogonUser(PictureLibrary.Username,
                    PictureLibrary.Domain,
                    PictureLibrary.Password,
                    LogonType.NewCredentials, LogonProvider.WinNT50, out safeAccessTokenHandle);

                // A failed logon raises Win32Exception carrying the last Win32 error.
                // FillPicturesLists catches it and drops the whole library so that it can be
                // filled again later.
                if (false == returnValue)
                {
                    int ret = Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(ret);
                }

            }
            else
                safeAccessTokenHandle = WindowsIdentity.GetCurrent().AccessToken;

            WindowsIdentity.RunImpersonated(safeAccessTokenHandle,
                delegate
                {
                    List<string> Files = new List<string>();
                    // A missing directory is only logged. The entry then keeps an empty picture
                    // list, and FillLibrary will not retry it because the ID is already cached.
                    if (Directory.Exists(PictureLibrary.Path))
                    {
                        Files.AddRange(Directory.GetFiles(PictureLibrary.Path, "*.jpg").ToList());
                        Files.AddRange(Directory.GetFiles(PictureLibrary.Path, "*.jpeg").ToList());
                    }
                    else
                        UserManagement.Write2LogFile("Error. Directory does not exist.", PictureLibrary.Path, false);

                    // A file that fails while its details are read is logged and skipped, and the
                    // remaining files are still added.
                    foreach (string file in Files)
                    {
                        try
                        {
                            FileInfo FileItem = new FileInfo(file);
                            PictureLibrary.FileInf FileInf =
                                            new PictureLibrary.FileInf
                                            {
                                                FullName = FileItem.FullName,
                                                Name = FileItem.Name,
                                                DirectoryName = FileItem.DirectoryName,
                                                Length = FileItem.Length,
                                                Extension = FileItem.Extension,
                                                LastWriteTimeUtc = FileItem.LastWriteTimeUtc,
                                                LastWriteTime = FileItem.LastWriteTime,
                                                CreationTime = FileItem.CreationTime,
                                                LastAccessTimeUtc = FileItem.LastAccessTimeUtc,
                                                LastAccessTime = FileItem.LastAccessTime,
                                                CreationTimeUtc = FileItem.CreationTimeUtc
                                            };

                            PictureLibrary.Pictures.Add(FileInf);

                        }
                        catch (Exception ex)
                        {
                            UserManagement.Write2LogFile("Error - " + file, ex.Message, false);
                        }
                    }
                });

            safeAccessTokenHandle.Dispose();
        }


        /// <summary>
        /// Returns the pictures that are new or changed for the given rows. Each row is matched to
        /// a library file, and that file's write time is compared with the PictureTimeStamp of the
        /// uploaded row that shares the CompareColumn value. A matched file with no uploaded row is
        /// queued with ExistingRowID 0. A changed file is queued with the ID of the uploaded row.
        /// </summary>
        public ConcurrentQueue<FoundPictures> GetUpdatedPictures(EnumerableRowCollection<DataRow> UploadedPictures, DataTable Rows, UserTypes LibraryType, PictureLibrary.CompareColumn CompareColumn = PictureLibrary.CompareColumn.ID)
        {
            ConcurrentQueue<FoundPictures> FoundPictures = new ConcurrentQueue<FoundPictures>();

            // Types other than Employee and Student yield null here.
            List<PictureLibrary> PictureLibraryList = LibraryType switch
            {
                UserTypes.Employee => EmployeePictures,
                UserTypes.Student => StudentPictures,
                _ => null,
            };

            // Rows are processed in parallel, so results go into a ConcurrentQueue and come out in
            // no fixed order. The library lists are only read inside the loop.
            Parallel.ForEach(Rows.AsEnumerable(), Row =>
            {
                // Libraries are tried in list order, and the first one holding a matching file
                // decides the outcome for the row.
                foreach (PictureLibrary PictureLib in PictureLibraryList)
                {
                    string Record2FindJPG = "";
                    switch (PictureLib.Field2Use.ToLower())
                    {
                        case "username":
                        case "studienr":
                            Record2FindJPG = Row["UserName"].ToString();
                            break;
                        case "ssn":
                            Record2FindJPG = Row["SSN"].ToString();
                            break;
                        default:
                            // Custom key: looks up the row's UserName, ignoring case, in the map
                            // loaded by FillPicturesLists. If there is no entry, the key stays
                            // empty and this library is skipped.
                            PictureLibrary.DBItem DBItemKeyValuePair = PictureLib.DBRowsDic.Find(x => x.Username.Equals(Row["UserName"].ToString(), StringComparison.OrdinalIgnoreCase));
                            if (DBItemKeyValuePair != null)
                            {
                                Record2FindJPG = DBItemKeyValuePair.Value;
                            }
                            break;
                    }

                    if (!string.IsNullOrWhiteSpace(Record2FindJPG))
                    {
                        // Example: a key of 4711 is searched as 4711.jpg or 4711.jpeg, matched
                        // case-insensitively against the scanned file names.
                        string Record2FindJPEG = Record2FindJPG + ".jpeg";
                        Record2FindJPG += ".jpg";

                        PictureLibrary.FileInf FileInf = PictureLib.Pictures.Find(x => x.Name.Equals(Record2FindJPG, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(Record2FindJPEG, StringComparison.OrdinalIgnoreCase));

                        if (FileInf != null)
                        {
                            // Finds the uploaded row whose CompareColumn value equals the row's
                            // value, compared as strings ignoring case. Both tables must have a
                            // column with that enum name.
                            DataRow UploadedPicture = UploadedPictures.FirstOrDefault(x => x[CompareColumn.ToString()].ToString().Equals(Row[CompareColumn.ToString()].ToString(), StringComparison.OrdinalIgnoreCase));
                            if (UploadedPicture != null)
                            {
                                try
                                {
                                    DateTime LastPictureUpdateTime = DateTime.MinValue;

                                    // A DBNull timestamp leaves MinValue in place, so any real
                                    // file time differs from it and the picture is queued.
                                    if (UploadedPicture["PictureTimeStamp"] != DBNull.Value)
                                    {
                                        LastPictureUpdateTime = (DateTime)UploadedPicture["PictureTimeStamp"];
                                        // The stored time is cut to whole seconds so that
                                        // milliseconds cannot make two equal times look different.
                                        LastPictureUpdateTime = new DateTime(LastPictureUpdateTime.Year, LastPictureUpdateTime.Month, LastPictureUpdateTime.Day,
                                            LastPictureUpdateTime.Hour, LastPictureUpdateTime.Minute, LastPictureUpdateTime.Second, DateTimeKind.Utc);
                                    }

                                    // Example: a stored time of 10:15:30.700 and a file time of
                                    // 10:15:30.200 both become 10:15:30, so the picture is not
                                    // queued. DateTime equality compares ticks only, so the
                                    // different Kind values do not matter.
                                    if (new DateTime(FileInf.LastWriteTimeUtc.Year, FileInf.LastWriteTimeUtc.Month, FileInf.LastWriteTimeUtc.Day,
                                        FileInf.LastWriteTimeUtc.Hour, FileInf.LastWriteTimeUtc.Minute, FileInf.LastWriteTimeUtc.Second) != LastPictureUpdateTime)
                                        FoundPictures.Enqueue(new FoundPictures
                                        {
                                            Row = Row,
                                            FileInf = FileInf,
                                            PictureLibrary = PictureLib,
                                            ExistingRowID = (int)UploadedPicture["ID"]
                                        });
                                }
                                catch (Exception ex)
                                {
                                    // Reached, for example, when PictureTimeStamp is not a
                                    // DateTime or ID is not an int. The row is then not queued.
                                    UserManagement.Write2LogFile("Error - " + Record2FindJPG + " - " + FileInf.FullName, ex.Message, false);
                                }
                            }
                            else
                                FoundPictures.Enqueue(new FoundPictures { Row = Row, FileInf = FileInf, PictureLibrary = PictureLib, ExistingRowID = 0 });
                            // Returns from the lambda for this row only. Once a library holds a
                            // matching file, later libraries are not searched, even when the
                            // picture is unchanged and nothing was queued.
                            return;
                        }
                    }
                }
            });

            return FoundPictures;
        }

        /// <summary>
        /// Looks up one user's picture with the same key rules as GetUpdatedPictures, taking the
        /// first library in list order that holds a matching file.
        /// </summary>
        public FoundPictures GetPicture(UserTypes UserType, string Username, string SSN)
        {
            List<PictureLibrary> PictureLibraryList = UserType switch
            {
                UserTypes.Employee => EmployeePictures,
                UserTypes.Student => StudentPictures,
                _ => null,
            };

            // Types other than Employee and Student have no library list, so the result is null.
            if (PictureLibraryList == null)
                return null;

            foreach (PictureLibrary PictureLib in PictureLibraryList)
            {
                string Record2FindJPG = "";
                switch (PictureLib.Field2Use.ToLower())
                {
                    case "username":
                    case "studienr":
                        Record2FindJPG = Username;
                        break;
                    case "ssn":
                        Record2FindJPG = SSN;
                        break;
                    default:
                        PictureLibrary.DBItem DBItemKeyValuePair = PictureLib.DBRowsDic.Find(x => x.Username.Equals(Username, StringComparison.OrdinalIgnoreCase));
                        if (DBItemKeyValuePair != null)
                        {
                            Record2FindJPG = DBItemKeyValuePair.Value;
                        }
                        break;
                }

                if (!string.IsNullOrWhiteSpace(Record2FindJPG))
                {
                    string Record2FindJPEG = Record2FindJPG + ".jpeg";
                    Record2FindJPG += ".jpg";

                    PictureLibrary.FileInf FileInf = PictureLib.Pictures.Find(x => x.Name.Equals(Record2FindJPG, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(Record2FindJPEG, StringComparison.OrdinalIgnoreCase));

                    // The result carries only the library and the file. Row and ExistingRowID keep
                    // their default values.
                    if (FileInf != null)
                        return new FoundPictures { PictureLibrary = PictureLib, FileInf = FileInf };
                }
            }

            // Null means no library produced a non-empty key with a matching file, including when
            // the libraries were never filled.
            return null;
        }
    }
}

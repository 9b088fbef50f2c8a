/*
 * Parses text made of key=value lines into a flat list of drive mappings in DefaultPathsToMap.
 * Parse reads one line at a time, and PushParsingResult collects the keys into a current block. A
 * blank line, a new username or subgroupname key, or the end of input closes the block and hands
 * it to ParsePath. ParsePath splits the block's path list, fills in user placeholders, skips paths
 * already mapped and gives each path a drive letter. Letters come from one pool that shrinks as
 * they are given out, so earlier blocks get first choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    public class WebDAVSettings
    {
        public char Drive_Letter;
        public string RemotePath;
        public string DriveName;
        public string[] User;
        public DriveMappingSettingUser UserType = DriveMappingSettingUser.AllUser;

        public bool MapDefaultDrivesAutomatically = false;
        public bool ContinueMapDefaultDrives;
        /// <summary>
        /// Replaced on each Parse call with non-empty content. It grows across every block of that
        /// call, which is what lets a later block see paths already mapped by an earlier one.
        /// </summary>
        public List<WebDAVSettings> DefaultPathsToMap = null;
        private string pathsToMap;
        /// <summary>
        /// Pool of candidate letters, refilled with A to Z on each Parse. tempdHashset is a
        /// fallback pool of the digits 0 to 9, used only once every letter is taken.
        /// </summary>
        private HashSet<char> dHashset = null;
        private HashSet<char> tempdHashset = null;

        private WebDAVSettings currWebDAVSetting = null;
        /// <summary>
        /// NotSarted or Ended means the next key opens a new block. Parsing means currWebDAVSetting
        /// holds collected keys that ParsePath has not yet consumed.
        /// </summary>
        private ParsingStage stage = ParsingStage.NotSarted;

        string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        string num = "0123456789";

        /// <summary>
        /// Invoked with the warning text as sender and null event args when both pools are empty.
        /// </summary>
        public EventHandler ParsePathErrDelegate;

        public Boolean Parse(String content)
        {
            // Null or empty content returns false and leaves DefaultPathsToMap untouched. Any
            // other input returns true, even if no line was usable.
            if (string.IsNullOrEmpty(content))
            {
                return false;
            }

            // A-Z
            var list = alphabet.ToUpper().ToCharArray().OrderByDescending(va => va).ToList();
            dHashset = new HashSet<char>();

            foreach (var a in list)
            {
                if (!dHashset.Contains(a))
                {
                    dHashset.Add(a);
                }
            }

            var temp = num.ToCharArray().ToList();
            tempdHashset = new HashSet<char>();

            foreach (var t in temp)
            {
                if (!tempdHashset.Contains(t))
                {
                    tempdHashset.Add(t);
                }
            }

            StringReader reader = new StringReader(content);            
            DefaultPathsToMap = new List<WebDAVSettings>();

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "")
                {
                    if (stage == ParsingStage.Parsing)
                    {
                        //parse path
                        ParsePath();
                        stage = ParsingStage.Ended;
                    }
                    continue;
                }

                if (line.StartsWith("#"))
                    continue;

                // A line without exactly one '=' is ignored, so a value that itself contains '='
                // drops the whole line.
                String[] keyValuePair = line.Split('=');
                if (keyValuePair == null || keyValuePair.Length != 2)
                    continue; ;
                String key = keyValuePair[0].Trim();
                String value = keyValuePair[1].Trim();

                // These keys start a new user block, so the open block is flushed first.
                // PushParsingResult then opens a fresh block because stage is Ended. For example,
                // "username=a" directly followed by "username=b" gives two blocks with no blank
                // line between them.
                if (String.Compare(key, "username", true) == 0 ||
                     String.Compare(key, "subgroupname", true) == 0)
                {
                    if (stage == ParsingStage.Parsing)
                    {
                        //parse path
                        ParsePath();
                        stage = ParsingStage.Ended;
                    }
                }
                // An unknown key still reaches PushParsingResult and can open a block, even though
                // the switch ignores its value.
                PushParsingResult(key, value);
            }
            //parse the last one
            if (stage == ParsingStage.Parsing)
            {
                ParsePath();
                stage = ParsingStage.Ended;
            }
            return true;
        }

        private void ParsePath()
        {
            // A block without a path key maps nothing.
            if (string.IsNullOrEmpty(currWebDAVSetting.pathsToMap))
                return;
            // Entries are separated by '|' and each one has the form path:letter:name, split on
            // ':'. For example, "\\srv\$USERNAME$:Z:Home|\\srv\pub::Public" gives \\srv\$USERNAME$
            // with letter Z and name Home, then \\srv\pub with an empty letter field and name
            // Public.
            String[] pathList = currWebDAVSetting.pathsToMap.Trim().Split('|');
            for (int i = 0; i < pathList.Length; i++)
            {
                String pathValues = pathList[i];
                String[] pathDetail = pathValues.Split(':');

                if (pathDetail == null || pathDetail.Length == 0)
                    continue;

                String srcPath = pathDetail[0];
                // An entry whose text has no backslash is skipped before any letter is taken.
                if (!pathValues.Contains("\\"))
                    continue;
                // Placeholders stay as written when WebDAVSystem has no current customer.
                if (Singleton<WebDAVSystem>.Instance.CurrentCustomer != null)
                {
                    if (Singleton<WebDAVSystem>.Instance.CurrentCustomer != null)
                    {
                        srcPath = srcPath.Replace("$USERNAME$", Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username);
                        srcPath = srcPath.Replace("$EMAIL$", Singleton<WebDAVSystem>.Instance.CurrentCustomer.EmailAddr);
                    }
                }

                bool isWebDAVSetted = false;
                // Each path is compared, after StringUtil.FormatPath and ignoring case, with every
                // mapping added so far in this Parse call. A repeated path keeps the first mapping
                // and takes no letter.
                foreach (var setting in DefaultPathsToMap)
                {
                    var s1 = StringUtil.FormatPath(setting.RemotePath);
                    var s2 = StringUtil.FormatPath(srcPath.Trim());
                    if (String.Compare(s1, s2, true) == 0)
                    {
                        //path is setted, use previous setting
                        isWebDAVSetted = true;
                        break;
                    }
                }
                if (isWebDAVSetted)
                    continue;

                Char driveLetter = ' ';
                // Only the first character of the letter field is used. An empty or missing field
                // leaves the blank ' ', which forces an automatic choice, as with \\srv\pub in the
                // example above.
                if (pathDetail.Length >= 2 && pathDetail[1].Length > 0)
                    driveLetter = pathDetail[1][0];
                string driveName = "";
                if (pathDetail.Length >= 3)
                    driveName = pathDetail[2];

                // A blank letter, one an earlier path took, or one outside the candidate set,
                // including lowercase such as "x", is replaced.
                if (driveLetter == ' ' || !dHashset.Contains(driveLetter))
                {
                    // Digits are used only after A to Z run out. A requested digit is kept if it
                    // is still free; otherwise the first digit the set enumerates is taken. While
                    // letters remain, the replacement is the first letter dHashset enumerates, and
                    // that set was filled from Z down to A.
                    if (dHashset.Count == 0)
                    {
                        //驱动器号不够
                        if (tempdHashset.Count == 0)
                        {
                            // With no letter and no digit left, the warning is raised and the
                            // method returns, so the remaining entries of this block are not
                            // mapped.
                            var msg = ResManager.GetResString("NoAvaliableLetterWarnMsg");
                            if (ParsePathErrDelegate != null)
                                ParsePathErrDelegate(msg, null);

                            //更改为都不让map 驱动器
                            return;
                        }

                        if (!tempdHashset.Contains(driveLetter))
                        {
                            driveLetter = tempdHashset.First();
                        }
                    }
                    else
                        driveLetter = dHashset.First();
                }
                // A letter given to one path is not offered to the next.
                dHashset.Remove(driveLetter);
                // Removing an item that is not in a pool does nothing, so calling Remove on both
                // pools is harmless whichever pool the letter came from.
                tempdHashset.Remove(driveLetter);

                // Each entry takes the block's flags and user selection, together with its own
                // path, letter and name.
                DefaultPathsToMap.Add(new WebDAVSettings()
                {
                    Drive_Letter = driveLetter,
                    RemotePath = srcPath.Trim(),
                    DriveName = driveName,
                    MapDefaultDrivesAutomatically = currWebDAVSetting.MapDefaultDrivesAutomatically,
                    User = currWebDAVSetting.User,
                    UserType = currWebDAVSetting.UserType,
                    ContinueMapDefaultDrives = currWebDAVSetting.ContinueMapDefaultDrives
                });

                //if at any point it is true, then all are true
                if (currWebDAVSetting.MapDefaultDrivesAutomatically)
                {
                    // This flag is only ever set to true here, so once any block enables automatic
                    // mapping, the parser's flag stays true.
                    MapDefaultDrivesAutomatically = currWebDAVSetting.MapDefaultDrivesAutomatically;
                }
            }

        }

        private void PushParsingResult(String key, String value)
        {
            // Any key that arrives while no block is open creates a fresh WebDAVSettings to
            // collect the block.
            if (stage == ParsingStage.NotSarted || stage == ParsingStage.Ended)
            {
                currWebDAVSetting = new WebDAVSettings();
                stage = ParsingStage.Parsing;
            }
            switch (key.ToLower())
            {
                case "userpathstomap":
                case "defaultpathstomap":
                    currWebDAVSetting.pathsToMap = value;
                    break;
                case "mapuserdrivesautomatically":
                case "mapdefaultdrivesautomatically":
                    // Only "true", in any letter case, counts as true; any other text, such as
                    // "yes", sets false.
                    currWebDAVSetting.MapDefaultDrivesAutomatically = value.Trim().ToLower() == "true" ? true : false;
                    break;
                case "continuemapdefaultdrives":
                    currWebDAVSetting.ContinueMapDefaultDrives = value.Trim().ToLower() == "true" ? true : false;
                    break;
                case "username":
                    // The comma-separated list goes through StringUtil.StrToStrArray, and the key
                    // also sets which kind of user the block targets.
                    currWebDAVSetting.User = StringUtil.StrToStrArray(value, ',');
                    currWebDAVSetting.UserType = DriveMappingSettingUser.SpecifiedUser;
                    break;
                case "subgroupname":
                    currWebDAVSetting.User = StringUtil.StrToStrArray(value, ',');
                    currWebDAVSetting.UserType = DriveMappingSettingUser.SubGroup;
                    break;
                // myhistory does not close the block, so appearing after username in the same
                // block it overwrites both User and UserType.
                case "myhistory":
                    currWebDAVSetting.User = StringUtil.StrToStrArray(value, ',');
                    currWebDAVSetting.UserType = DriveMappingSettingUser.History;
                    break;
                default:
                    break;
            }
        }
    }
}

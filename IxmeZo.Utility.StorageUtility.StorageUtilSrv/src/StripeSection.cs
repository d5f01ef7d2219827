/*
 * Parses a stripe-group configuration text into meta disk, journal disk, Rtios value and
 * per-stripe media disk lists, and renders that state back into the same text format. The parsing
 * constructor fills every field from an existing section, while the boolean constructor starts
 * empty and relies on SetRtios and the disk setters. All rendering goes through ToString, which
 * combines m_mediaStripe (the shared body of every media group), m_customLevel, m_isSummit,
 * m_isRedundant and m_mediaStripeDisks. ExpandByBandwidth and both SetMediaStripeDisks overloads
 * change the disk lists in place, so their effect shows only in a later ToString.
 */
using System;
using System.Collections;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using System.Text.RegularExpressions;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
    /// <summary>
    /// StripeSection.
    /// </summary>
    class StripeSection
    {
        /// <summary>
        /// Body lines shared by the media groups, without the header or Node lines; it stays empty
        /// until the parsing constructor or SetRtios fills it.
        /// </summary>
        private string m_mediaStripe = "";
        /// <summary>
        /// ArrayList of ArrayLists: one inner list per media stripe, each holding disk-name strings
        /// in Node order.
        /// </summary>
        private ArrayList m_mediaStripeDisks;
        /// <summary>
        /// -1 means unset; GetRtios throws while this is negative.
        /// </summary>
        private int m_rtios = -1;
        /// <summary>
        /// Only the parsing constructor sets this, so GetNumOfDisksForMediaStripe throws on objects
        /// built with the boolean constructor.
        /// </summary>
        private int m_numOfDisksForMediaStripe = -1;
        /// <summary>
        /// Read by ToString only in its redundant branch, which requires both this and the journal
        /// disk to be non-empty.
        /// </summary>
        private string m_metaStripeDisk = "";
        private string m_journalStripeDisk = "";
        private bool m_isRedundant;
        /// <summary>
        /// 0 and 2 render separate meta/journal groups, and 1 puts MetaData/Journal inside the
        /// media stripe; outside summit, SetRtios rejects any other value.
        /// </summary>
        private int m_customLevel;
        /// <summary>
        /// When true, SetRtios always writes the template with MetaData and Journal, and ToString
        /// adds no meta or journal group unless the level is 1.
        /// </summary>
        private bool m_isSummit;

        /// <summary>
        /// Starts with no disks, level 0 and Rtios unset; m_mediaStripe stays empty until SetRtios
        /// runs, so ToString would emit VStripe headers with no body lines.
        /// </summary>
        public StripeSection( bool isSummit)
        {
            m_mediaStripeDisks = new ArrayList();
            m_customLevel = 0;
            m_isSummit = isSummit;
        }

        /// <summary>
        /// A constructor.Inilitize m_isRedundant.
        /// </summary>
        /// <param name="stripeSection">The stripeSection.</param>
        /// <param name="isRedundant">The bool value of m_isRedundant.</param>
        /// <param name="isSummit">flag for whether or not is summit, used to verify new multiple media stripe info.</param>
        public StripeSection(string stripeSection, bool isRedundant, bool isSummit)
        {
            // Parses an existing section: it slices out the meta, journal and media parts, reads
            // their disk names and Rtios, then rebuilds the media template.
            m_isRedundant = isRedundant;
            m_isSummit = isSummit;
            m_mediaStripeDisks = new ArrayList();

            //analyze the meta and journal stripe if it exists
            int indexMeta = stripeSection.IndexOf( "[StripeGroup MetaStripe]");
            // IndexOf returns -1 when a header is absent; the slicing below assumes the order
            // MetaStripe, JournalStripe, VStripe, because each Substring length is the distance to
            // the next header.
            int indexJournal = stripeSection.IndexOf( "[StripeGroup JournalStripe]");
            int indexMedia = stripeSection.IndexOf( "[StripeGroup VStripe]");
            string metaStr = "";
            string mediaStr = "";
            string journalStr = "";
            if( indexMeta >= 0)
            {
                if( indexJournal >= 0)
                {
                    // Example: meta at 0, journal at 120, media at 250 gives meta chars 0–119,
                    // journal 120–249, and media from 250 to the end.
                    metaStr = stripeSection.Substring(indexMeta, indexJournal-indexMeta);
                    journalStr = stripeSection.Substring(indexJournal, indexMedia - indexJournal);
                    mediaStr = stripeSection.Substring(indexMedia, stripeSection.Length - indexMedia);
                }
                else
                {
                    metaStr = stripeSection.Substring(indexMeta, indexMedia - indexMeta);
                    mediaStr = stripeSection.Substring(indexMedia, stripeSection.Length - indexMedia);
                }

                // The first Node line of the group, such as "Node disk7 0", is split on single
                // spaces, so fields[1] is the disk name.
                string metaDiskStr = Utils.GetFirstLineContains( metaStr, "Node");
                // "Node diskname 0"
                char[] seps = {' '};
                string[] fields = metaDiskStr.Split(seps);
                m_metaStripeDisk = fields[1];

                if( indexJournal >= 0)
                {
                    string journalDiskStr = Utils.GetFirstLineContains( journalStr, "Node");
                    // "Node diskname 0"
                    fields = journalDiskStr.Split(seps);
                    m_journalStripeDisk = fields[1];
                }
                else
                {
                    // With no JournalStripe group the journal shares the meta disk, so ToString
                    // later emits one combined MetaStripe group.
                    m_journalStripeDisk = m_metaStripeDisk;
                }
            }
            else
            {
                // No meta and journal stripe were defined.
                mediaStr = stripeSection;
                // Without a MetaStripe header the whole text counts as media, and level 1 records
                // that MetaData and Journal live in the media stripe.
                m_customLevel = 1;
            }
            // Only the first Rtios line in the media part is read, and it applies to every media
            // stripe; a missing line or non-numeric value fails here.
            string rtiosStr = Utils.GetFirstLineContains( mediaStr, "Rtios");
            //"Rtios 1"
            char[] separator = {' ','\r'};
            // '\r' is also a separator, so a trailing carriage return is split away from the
            // number before conversion.
            string[] subFields = rtiosStr.Split(separator);
            m_rtios = Convert.ToInt32(subFields[1]);
            
            // With neither meta nor journal group present, the media template must carry MetaData
            // Yes and Journal Yes itself.
            if (indexMeta < 0 && indexJournal < 0)
            {
                m_mediaStripe = "Status UP\r\n" +
                                "Exclusive No\r\n" +
                                "MetaData Yes\r\n" +
                                "Journal Yes\r\n" +
                                "Read Enabled\r\n" +
                                "Write Enabled\r\n" +
                                "StripeBreadth 128\r\n"+
                                "Rtios " + m_rtios + "\r\n" +
                                "MultiPathMethod Static\r\n";
            }
            else
            {
                m_mediaStripe = "Status UP\r\n" +
                                "Exclusive No\r\n" +
                                "Read Enabled\r\n" +
                                "Write Enabled\r\n" +
                                "StripeBreadth 128\r\n"+
                                "Rtios " + m_rtios + "\r\n" +
                                "MultiPathMethod Static\r\n";                
            }
            //This may contain multiple media stripes given the new Summit capability. For legacy media SAN the media stripe and data/journal stripe are separate - this will find the media stripe, regardless.
            string[] multiStripes = Utils.Split( mediaStr, "[StripeGroup");
            // Each piece from splitting on "[StripeGroup" becomes one disk list built from its
            // Node lines.
            for( int i=0;i< multiStripes.Length; i++)
            {
                ArrayList disksList = new ArrayList();
                // From "Node disk3 1", tem[1] gives "disk3"; the trailing index is dropped because
                // ToString renumbers Nodes from 0.
                ArrayList nodesList = Utils.GetLinesContain( multiStripes[i], "Node");
                foreach( string nodeStr in nodesList)
                {
                    // "Node diskname 0"
                    string[] tem = nodeStr.Split(" ".ToCharArray());
                    disksList.Add(tem[1]);
                }
                // Overwritten on every pass, so it ends as the disk count of the last piece.
                m_numOfDisksForMediaStripe = disksList.Count;
                m_mediaStripeDisks.Add(disksList);
            }
        }

        /// <summary>
        /// This method expand the disk strip group by bandwidth.
        /// </summary>
        /// <param name="newDisksList">The new disks list to be added.</param>
        public void ExpandByBandwidth( ArrayList newDisksList)
        {
            // A null list raises NullReferenceException carrying this message.
            if( newDisksList == null)
                    throw new System.NullReferenceException("The new disks list is null.");
            
            // Limited to a single media stripe, so the outer loop runs at most once.
            if( m_mediaStripeDisks.Count > 1)
                throw new Exception("There is more than one media stripe in the file system. It is not allowed to be expanded by bandwidth.");

            foreach( ArrayList disksList in m_mediaStripeDisks)
            {
                // Each entry is a string[] whose index 0 is the disk name; names already in the
                // stripe are skipped, and a name repeated in newDisksList is added once because
                // its first copy is already in the list when the second is checked.
                foreach( string[] newDisk in newDisksList)
                {
                    bool bFound = false;
                    foreach( string oldDisk in disksList)
                    {
                        if( oldDisk == newDisk[0])
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if( !bFound)    //not found
                        disksList.Add( newDisk[0]);
                }
            }
        }

        /// <summary>
        /// This method gets the number of disks in each media stripe.
        /// </summary>
        /// <returns>The number of disks in each media stripe.</returns>
        public int GetNumOfDisksForMediaStripe()
        {
            // Set only by the parsing constructor.
            if( m_numOfDisksForMediaStripe < 0)
                throw new System.Exception( "The number of disks in each media stripe has not been set yet.");
            return m_numOfDisksForMediaStripe;
        }
        public ArrayList GetMediaStripeDisks()
        {
            // Returns the field itself rather than a copy, so changes a caller makes to these
            // lists show up in ToString.
            return m_mediaStripeDisks;
        }

        /// <summary>
        /// This method get rtios rate.
        /// </summary>
        /// <returns>The rtios rate.</returns>
        public int GetRtios()
        {
            if( m_rtios < 0)
                throw new System.Exception("The rtios rate has not been set yet.");

            return m_rtios;
        }

        /// <summary>
        /// This method sets rtios rate.
        /// </summary>
        /// <param name="rtios">The rtios rate.</param>
        /// <param name="customLevel">The custome level.</param>
        public void SetRtios( int rtios, int customLevel)
        {
            // Stores both values and rebuilds the media template; ToString later reads
            // m_customLevel as well.
            m_rtios = rtios;
            m_customLevel = customLevel;
            // On summit the template always includes MetaData and Journal, and customLevel is
            // stored without validation.
            if (m_isSummit == true)
            {
            m_mediaStripe = "Status UP\r\n"+
                "Exclusive No\r\n"+
                "MetaData Yes\r\n"+
                "Journal Yes\r\n"+
                "Read Enabled\r\n"+
                "Write Enabled\r\n" +
                "StripeBreadth 128\r\n" + 
                "Rtios "+ m_rtios +"\r\n"+
                "MultiPathMethod Static\r\n";
                
            }
            else
            {
                // Levels 0 and 2 leave MetaData/Journal out, because ToString renders separate
                // meta and journal groups for them.
                if( customLevel == 0 || customLevel == 2 )
                {
                    m_mediaStripe = "Status UP\r\n" +
                        "Exclusive No\r\n" +
                        "Read Enabled\r\n" +
                        "Write Enabled\r\n" +
                        "StripeBreadth 128\r\n" + 
                        "Rtios " + m_rtios + "\r\n" +
                        "MultiPathMethod Static\r\n";
                }
                else if( customLevel == 1)
                {
                    // Tabs separate key and value here; ToString's "metadata\s+yes" pattern still
                    // matches this form.
                    m_mediaStripe = "Status UP\r\n" +
                        "Exclusive No\r\n" +
                        "MetaData\tYes\r\n" +
                        "Journal\tYes\r\n" +
                        "Read Enabled\r\n" +
                        "Write Enabled\r\n" +
                        "StripeBreadth 128\r\n" + 
                        "Rtios " + m_rtios + "\r\n" +
                        "MultiPathMethod Static\r\n";
                }
                else
                {
                    // m_rtios and m_customLevel have already been assigned when this throws.
                    throw new System.Exception( "Unsupported input custom level " + customLevel + "." );
                }
            }
        }

        /// <summary>
        /// Sets the disk for meta stripe.
        /// </summary>
        /// <param name="metaDisk">The disk for meta stripe.</param>
        public void SetMetaStripeDisk( string metaDisk)
        {
            m_metaStripeDisk = metaDisk;
        }

        /// <summary>
        /// Sets the disk for journal stripe.
        /// </summary>
        /// <param name="journalDisk">The disk for journal stripe.</param>
        public void SetJournalStripeDisk( string journalDisk)
        {
            m_journalStripeDisk = journalDisk;
        }

        /// <summary>
        /// This method sets the disks for media stripe.
        /// </summary>
        /// <param name="mediaDisksList">The disks list for media stripe.</param>
        public void SetMediaStripeDisks( ArrayList mediaDisksList)
        {
            // Takes index 0 of each string[] and appends a new stripe instead of replacing
            // existing ones, so every call adds one more media stripe.
            ArrayList diskList = new ArrayList();
            foreach( string[] disk in mediaDisksList)
            {
                diskList.Add(disk[0]);
            }
            m_mediaStripeDisks.Add( diskList);
        }

        /// <summary>
        /// This method sets the disks for all media stripes, used in expanding file system.
        /// </summary>
        /// <param name="mediaDisksList">The disks list for all media stripes.</param>
        /// <param name="numOfMediaStripes">The total number of the media stripes.</param>
        /// <param name="numOfRanks">The total number of the ranks.</param>
        public void SetMediaStripeDisks( ArrayList mediaDisksList, int numOfMediaStripes, int numOfRanks)
        {
            // Replaces all existing stripes with numOfMediaStripes empty lists.
            m_mediaStripeDisks = new ArrayList();
            for( int i=0; i< numOfMediaStripes; i++)
            {
                m_mediaStripeDisks.Add( new ArrayList());
            }
            
            Hashtable ranksMap = new Hashtable();
            ArrayList ranksList = new ArrayList();
            foreach( string[] disk in mediaDisksList)
            {
                // Index 4 holds the rank ID; dropping its last four characters turns "03-rank0001"
                // (length 11) into "03-rank", and disks sharing that prefix are grouped together.
                // IDs shorter than four characters make Substring throw.
                string rankID = disk[4];
                rankID = rankID.Substring( 0, rankID.Length -4);    //Id is '03-rank0001'
                
                //Add the item to the hashtable
                if( !ranksMap.ContainsKey( rankID))
                {
                    ranksMap[rankID] = new ArrayList();
                    // ranksList keeps first-seen order, since Hashtable enumeration order is not
                    // defined.
                    ranksList.Add( rankID);
                }
                ((ArrayList)ranksMap[rankID]).Add( disk);
            }
            
            /*pick up one disk form each rank and every rank is one group, put the disks to media spans. */
            for( int j=0; j < numOfMediaStripes; j++)
            {
                foreach( string rankID in ranksList)
                {
                    ArrayList disksList = (ArrayList) ranksMap[rankID];
                    // Integer division splits each rank evenly: with 5 disks and 2 stripes, stripe
                    // 0 takes indices 0–1, stripe 1 takes 2–3, and disk 4 is left out. With zero
                    // stripes this loop never runs.
                    int diskIndex = disksList.Count/numOfMediaStripes;
                    int iStart = j*diskIndex;
                    for( int k=iStart, end=iStart+diskIndex; k< end; k++)
                    {
                        string[] disk = (string[])disksList[k];
                        ((ArrayList)m_mediaStripeDisks[j]).Add(disk[0]);
                    }
                }
            }
        }
        
        /// <summary>
        /// Sets whether the file system is redundant.
        /// </summary>
        /// <param name="isRedundant">The bool value of whether the file system is redundant.</param>
        public void SetRedundant( bool isRedundant)
        {
            m_isRedundant = isRedundant;
        }

        /// <summary>
        /// This method override System.Object.ToString.
        /// </summary>
        /// <returns>The string of StripeSection.</returns>
        public override string ToString()
        {
            // Builds the meta/journal part first, then appends one VStripe group per media disk
            // list.
            string metaStripeStr = "";
            string mediaStripeStr = "";
            // Level 1 emits no meta group; mediaStripeStr becomes the body for the extra VStripe
            // groups and keeps MetaData Yes only if the current template has it, matched
            // case-insensitively across any whitespace. It never includes Journal.
            if( m_customLevel == 1)
            {
                // Set MetaData and Journal to No for media stripe for custom file system.
                string metaDataRestore = "";
                Regex r = new Regex( "metadata\\s+yes");
                Match m = r.Match( m_mediaStripe.ToLower());
                if( m.Success)
                {
                    metaDataRestore = "MetaData Yes\r\n";
                }
                metaStripeStr = "";
                mediaStripeStr = "Status UP\r\n"+
                    "Exclusive No\r\n"+
                    metaDataRestore + 
                    "Read Enabled\r\n"+
                    "Write Enabled\r\n"+
                    "StripeBreadth 128\r\n" + 
                    "Rtios "+ m_rtios +"\r\n"+
                    "MultiPathMethod Static\r\n";
            }
            else if (m_isSummit == false)
            {
                // Only non-summit levels 0 and 2 prepend meta groups; summit sections not at level
                // 1 get just the VStripe groups.
                if( m_customLevel == 0 || m_customLevel == 2 )
                {
                    if( m_isRedundant)
                    {
                        // The redundant layout names real disks, so both must have been parsed or
                        // set.
                        if(m_metaStripeDisk.Length <= 0 || m_journalStripeDisk.Length <= 0)
                        {
                            throw new System.Exception("The disk is not set for either metadata stripe or journal stripe.");
                        }
                        // A shared disk gets one MetaStripe group holding both MetaData and
                        // Journal; different disks get a MetaStripe and a JournalStripe group,
                        // each on its own disk. These groups use Exclusive Yes and StripeBreadth
                        // 256, against 128 for media.
                        if( m_metaStripeDisk.Equals(m_journalStripeDisk))
                        {
                            //The best configuration by request 3764
                            string stripeGroupStr = "[StripeGroup MetaStripe]\r\n"+
                                "Status UP\r\n"+
                                "Exclusive Yes\r\n"+
                                "MetaData Yes\r\n"+
                                "Journal Yes\r\n"+
                                "Read Enabled\r\n"+
                                "Write Enabled\r\n"+
                                "StripeBreadth 256\r\n"+
                                "MultiPathMethod Static\r\n";
                            
                            metaStripeStr = stripeGroupStr + "Node " + m_metaStripeDisk + " 0\r\n\r\n";
                        }
                        else
                        {
                            string metaStripeGroup = "[StripeGroup MetaStripe]\r\n"+
                                "Status UP\r\n"+
                                "Exclusive Yes\r\n"+
                                "MetaData Yes\r\n"+
                                "Read Enabled\r\n"+
                                "Write Enabled\r\n"+
                                "StripeBreadth 256\r\n"+
                                "MultiPathMethod Static\r\n";
                            string journalStripeGroup = "[StripeGroup JournalStripe]\r\n"+
                                "Status UP\r\n"+
                                "Exclusive Yes\r\n"+
                                "Journal Yes\r\n"+
                                "Read Enabled\r\n"+
                                "Write Enabled\r\n"+
                                "StripeBreadth 256\r\n"+
                                "MultiPathMethod Static\r\n";

                            metaStripeStr = metaStripeGroup + "Node " + m_metaStripeDisk + " 0\r\n\r\n" +
                                journalStripeGroup + "Node " + m_journalStripeDisk + " 0\r\n\r\n";
                        }

                    }
                    else
                    {
                        // The non-redundant layout always uses the fixed node name "localmetadata"
                        // and ignores m_metaStripeDisk.
                        string stripeGroupStr = "[StripeGroup MetaStripe]\r\n"+
                            "Status UP\r\n"+
                            "Exclusive Yes\r\n"+
                            "MetaData Yes\r\n"+
                            "Journal Yes\r\n"+
                            "Read Enabled\r\n"+
                            "Write Enabled\r\n"+
                            "StripeBreadth 256\r\n"+
                            "MultiPathMethod Static\r\n";

                        metaStripeStr = stripeGroupStr + "Node localmetadata 0\r\n\r\n";

                    }
                }
            }

            // Names the groups "VStripe", "VStripe1", "VStripe2" and so on; the first always uses
            // m_mediaStripe, and later ones use mediaStripeStr only at level 1.
            int index = 0;
            foreach( ArrayList disksList in m_mediaStripeDisks)
            {
                if( index == 0)
                    metaStripeStr += "[StripeGroup VStripe]\r\n" + m_mediaStripe;
                else if( m_customLevel == 1)
                    // We still generate this data group even it is external journal.
                    metaStripeStr += "[StripeGroup VStripe"+index+"]\r\n" + mediaStripeStr;
                else
                    metaStripeStr += "[StripeGroup VStripe"+index+"]\r\n" + m_mediaStripe;

                // Node numbering restarts at 0 in each group: ["a","b"] renders as "Node a 0" and
                // "Node b 1", followed by a blank line.
                int diskIndex =0;
                foreach( string disk in disksList)
                {
                    metaStripeStr += "Node "+disk+" "+diskIndex+"\r\n";
                    diskIndex++;
                }
                metaStripeStr += "\r\n";
                index ++;
            }

            // With no media disk lists this holds only the meta part, which is empty at level 1 or
            // on summit.
            return metaStripeStr;
        }
    }
}

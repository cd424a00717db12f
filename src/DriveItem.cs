/*
 * Holds file metadata from a paged drive listing with a continuation token; each item lists as its
 * local creation time, then its name.
 */
using System;
using System.Windows.Forms;
namespace CyneRo {
  public class DriveItem { public string id,name,md5Checksum,createdTime; public long size;
    public override string ToString(){return DateTime.Parse(createdTime).ToLocalTime().ToString("dd.MM.yyyy HH:mm")+"   "+name;}}
  public class DrivePage{public DriveItem[] files;public string nextPageToken;}
}

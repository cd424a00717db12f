/*
 * Builds folder backup jobs and lists fixed preset names for choosing a job type.
 */
using System;
using System.IO;
namespace CyneRo {
  public static class JobPresets {
    public static Job Folder(string name, string source) {
      // A job is only created for a folder that exists; otherwise the caller gets this message as
      // the exception.
      if(!Directory.Exists(source)) throw new Exception("Yedeklenecek gerçek klasörü seçin.");
      return new Job{ Name=name, Source=source, Kind="Klasör" };
    }
    public static readonly string[] Names = new[]{"Özel görev","Restoran · Settings","Hızlı Satış · Settings","ERP · Settings","Hızlı Satış · Bekleme Listesi"};
  }
}

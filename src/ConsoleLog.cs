using System;
using System.Configuration;
using System.IO;
using System.Reflection;

/// <summary>
/// This creates the Log File and adds any activity to it sequentially.
/// It is only opened when the first entry is written. A file of the same name
///		is overwritten.
/// </summary>

public class ConsoleLog
{
	public string FileName;
	public string Directory;
	public DateTime fileOpenDate;
	public DateTime FileOpenTime;
	StreamWriter file = null;

	public void Close()
	{
		if(file!=null)
			file.Close();
		file = null;
	}
	void OpenFile()
	{
		Close();
		Directory = ConfigurationManager.AppSettings.Get("log-directory");
		if(Directory==null || Directory==String.Empty)
			Directory = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
		FileOpenTime = DateTime.Now;
		// The name is the entry assembly's name plus the open time to the second, e.g. "meter -
		// 2024-01-05 14-30-07.log"; a second open within the same second replaces the earlier
		// file.
		FileName = Path.Combine(Directory,Assembly.GetEntryAssembly().GetName().Name)+" - "+FileOpenTime.ToString("yyyy-MM-dd HH-mm-ss")+".log";
		if(File.Exists(FileName))
			File.Delete(FileName);
		file = File.CreateText(FileName);
		// Flushes every line so entries reach disk even if Close is never called.
		file.AutoFlush = true;
		fileOpenDate = DateTime.Today;
	}
	public void Write(string thisText)
	{
		if (file == null) 
			OpenFile();
		// Entries carry only the time of day; the date is in the file name.
		string t = DateTime.Now.ToString("HH:mm:ss");
		// Removes CRLF pairs so each entry stays on one line; a lone CR or LF is kept.
		string text = t + " " + thisText.Replace("\r\n", "");
		file.WriteLine(text);
		Console.WriteLine(text);
	}
}

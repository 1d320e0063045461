/*
 * Turns a PST message into an .eml file by building a System.Net.Mail message from its header,
 * body and attachments, then having SmtpClient write it to a fresh pickup folder instead of
 * sending it. The written file is moved to the chosen path and that path is returned. The Stream
 * overload uses this with a temporary path, copies the file into the caller's stream and deletes
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Text;
using PSTReader.Tools;

namespace PSTReader.PST
{
  internal class EML
  {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ConvertFromMessage(Stream stream, Message message)
    {
      string pathName = ConvertFromMessage((string)null, message);

      using (FileStream fileStream = new FileStream(pathName, FileMode.Open))
      {
        fileStream.CopyTo(stream);
      }

      File.Delete(pathName);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string ConvertFromMessage(string pathName, Message message)
    {
      string temp_dir;
      string temp_file_eml;

      Random random = new Random();
      Stack<MemoryStream> memoryStreams = new Stack<MemoryStream>();

      if (string.IsNullOrEmpty(pathName))
      {
        temp_dir = FileFolder.GetTempFolder();
        // Next's upper bound is exclusive, so the name is always eight hex digits, e.g. 0x1A2B3C4D
        // gives "1A2B3C4D.eml".
        temp_file_eml = temp_dir + random.Next(0x10000000, 0x1FFFFFFF).ToString("X") + ".eml";
      }
      else if (Directory.Exists(pathName))
      {
        temp_dir = pathName;
        temp_file_eml = Path.Combine(temp_dir, random.Next(0x10000000, 0x1FFFFFFF).ToString("X") + ".eml");
      }
      else if (File.Exists(pathName))
      {
        temp_dir = FileFolder.GetTempFolder();
        temp_file_eml = pathName;
        // Deleting first keeps the later File.Move from failing on an existing destination.
        System.IO.File.Delete(pathName);
      }
      else
      {
        temp_dir = FileFolder.GetTempFolder();
        temp_file_eml = pathName;
      }

      using (SmtpClient SmtpServer = new SmtpClient())
      {
        MailMessage mail = new MailMessage();
        try
        {
          mail.Sender = message.Header.FromAddress;
          mail.From = message.Header.FromAddress;
        }
        catch (Exception)
        {
          mail.Sender = null;
        }

        try
        {
          if (message.Header.ToAddresses != null)
          {
            foreach (MailAddress mailAddress in message.Header.ToAddresses)
            {
              mail.To.Add(mailAddress);
            }
          }
        }
        catch (Exception)
        {
        }

        try
        {
          if (message.Header.CcAddresses != null)
          {
            foreach (MailAddress mailAddress in message.Header.CcAddresses)
            {
              mail.CC.Add(mailAddress);
            }
          }
        }
        catch (Exception)
        {
        }

        mail.Subject = message.Subject;
        mail.SubjectEncoding = Encoding.UTF8;

        if (message.IsBodyHtml)
        {
          mail.Body = message.BodyHtml;
          mail.IsBodyHtml = true;
        }
        else
        {
          mail.Body = message.Body;
          mail.IsBodyHtml = false;
        }
        mail.BodyEncoding = Encoding.UTF8;

        foreach (Attachment attachment in message.Attachments)
        {
          // Each attachment's stream is kept on the stack because Send reads it later, so it is
          // disposed only after sending.
          MemoryStream memoryStream = new MemoryStream();
          memoryStreams.Push(memoryStream);
          message.Folder.XstFile.SaveAttachment(memoryStream, attachment);
          var name = attachment.FileName;
          if (attachment.IsEmail)
          {
            // Embedded emails are attached under their name with ".msg" added.
            name += ".msg";
          }
          // Rewound so the attachment is read from its first byte.
          memoryStream.Seek(0, SeekOrigin.Begin);
          var att = new System.Net.Mail.Attachment(memoryStream, name);
          mail.Attachments.Add(att);
        }

        SmtpServer.UseDefaultCredentials = true;
        SmtpServer.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
        // A pickup folder of its own, so the file found in it is this message's and no other.
        string pickup_dir = Directory.CreateDirectory(Path.Combine(FileFolder.GetTempFolder(), Guid.NewGuid().ToString("N"))).FullName;
        SmtpServer.PickupDirectoryLocation = pickup_dir;
        try
        {
          SmtpServer.Send(mail);
        }
        catch (Exception)
        {
          // On a failed send the pickup folder is removed and the error rethrown.
          Directory.Delete(pickup_dir);
          throw;
        }

        // The newest file in the folder is taken as the written message.
        FileInfo file = new DirectoryInfo(pickup_dir).GetFiles().OrderByDescending(f => f.LastWriteTime).First();

        mail.Dispose();

        while (memoryStreams.Count > 0)
        {
          memoryStreams.Pop().Dispose();
        }

        System.IO.File.Move(file.FullName, temp_file_eml);
        Directory.Delete(pickup_dir);
        return temp_file_eml;
      }
    }
  }
}

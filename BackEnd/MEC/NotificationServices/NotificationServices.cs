using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace MEC.NotificationServices
{
    public interface INotificationServices
    {
        NotificationSubsystem GetNotifications();
    }

    /// <summary>The notification service the back-end service publishes.</summary>
    public class NotificationServices : MarshalByRefObject, INotificationServices
    {
        public NotificationSubsystem GetNotifications()
        {
            return new NotificationSubsystem();
        }
    }

    /// <summary>Sender and recipients of a notification.</summary>
    [Serializable]
    public class MessageEnvelope
    {
        string sender;
        ArrayList recipients = new ArrayList();

        public string Sender
        {
            get { return sender; }
            set { sender = value; }
        }

        public ArrayList Recipients
        {
            get { return recipients; }
        }

        public void AddRecipient(string address)
        {
            recipients.Add(address);
        }
    }

    /// <summary>
    /// Notifications made from templates. A template is an XSLT file
    /// &lt;SuitePath&gt;/Templates/notifications/&lt;name&gt;.xslt; applied to the properties XML it
    /// gives the message's headers (Subject, Content-Type), an empty line and its body. Submit
    /// writes the message as an .eml file into the SMTP pickup folder.
    /// </summary>
    public class NotificationSubsystem : MarshalByRefObject
    {
        Hashtable templates = new Hashtable();
        Hashtable resolved = new Hashtable();
        int lastId = 0;

        public int CreateNotification(string templateName)
        {
            string path = Path.Combine(Path.Combine(Path.Combine(ConfigurationSettings.AppSettings["SuitePath"], "Templates"), "notifications"), templateName + ".xslt");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Notification template not found", path);
            }
            templates[++lastId] = path;
            return lastId;
        }

        public void ResolveTemplates(int notificationId, string xml)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load((string)templates[notificationId]);
            StringWriter text = new StringWriter();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                xslt.Transform(reader, null, text);
            }
            resolved[notificationId] = text.ToString();
        }

        public void Submit(int notificationId, MessageEnvelope env)
        {
            StringBuilder msg = new StringBuilder();
            msg.Append("From: ").Append(env.Sender).Append("\r\n");
            msg.Append("To: ").Append(String.Join(", ", (string[])env.Recipients.ToArray(typeof(string)))).Append("\r\n");
            msg.Append("Date: ").Append(DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zz00", System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
            msg.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append("@notification>\r\n");
            msg.Append("MIME-Version: 1.0\r\n");
            msg.Append(((string)resolved[notificationId]).Replace("\r\n", "\n").Replace("\n", "\r\n"));
            string folder = IISMBWrapper.IISMetaBase.GetSmtpSvcPickupFolder(1);
            string file = Path.Combine(folder, "notification-" + Guid.NewGuid().ToString("N") + ".eml");
            File.WriteAllText(file, msg.ToString(), new UTF8Encoding(false));
            Trace.WriteLine("Notification written to " + file, "NotificationServices");
            templates.Remove(notificationId);
            resolved.Remove(notificationId);
        }
    }
}

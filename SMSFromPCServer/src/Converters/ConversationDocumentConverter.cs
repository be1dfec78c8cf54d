using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Documents;
using MelroLix;
using MelroLix.PhoneObjects.SMSMessages;

namespace SMSFromPC_Server.Converters
{
    /// <summary>
    /// Turns a conversation into the document that ConversationWindow shows: one paragraph a
    /// message, in the order of Messages, its sender and date above its body. No conversation
    /// gives an empty document.
    /// </summary>
    public class ConversationDocumentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            FlowDocument document = new FlowDocument();
            Conversation conversation = value as Conversation;
            if (conversation == null)
                return document;

            // A copy is walked, since the device adds messages from its network thread.
            foreach (SMSMessage message in conversation.Messages.ToArray())
            {
                Paragraph paragraph = new Paragraph();
                paragraph.Inlines.Add(new Bold(new Run(message.Sender)));
                paragraph.Inlines.Add(new Run("  " + message.Date));
                paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(new Run(message.Body));
                document.Blocks.Add(paragraph);
            }
            return document;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

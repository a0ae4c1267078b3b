/*
 * Shows incoming call, SMS and fax windows, keeping at most one window of each kind per normalized
 * phone number. Each kind has a dictionary keyed by the PhoneFinder-normalized number. An entry is
 * added when a form is created and removed by that form's Closed handler, so a later event for the
 * same number reuses the open form instead of opening another.
 */
using Common;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;

namespace IntegrationCenter
{
    public class WindowManager
    {
        private Dictionary<string, IncomingCallForm> InCallForms;
        private Dictionary<string, IncomingSmsForm> InSmsForms;
        private Dictionary<string, IncomingFaxForm> InFaxForms;

        public WindowManager()
        {
            InCallForms = new Dictionary<string, IncomingCallForm>();
            InSmsForms = new Dictionary<string, IncomingSmsForm>();
            InFaxForms = new Dictionary<string, IncomingFaxForm>();
        }

        public void IncomingCall(InCallData inCallData)
        {
            // Local calls get no window.
            if (inCallData.Type == InCallType.Local)
            {
                return;
            }
            string normNumber = PhoneFinder.NormalizePhone(inCallData.PhoneNumber);
            IncomingCallForm form = null;

            if (!InCallForms.ContainsKey(normNumber))
            {
                form = new IncomingCallForm();
                InCallForms[normNumber] = form;
                form.Closed += (object sender, EventArgs e) => {
                    InCallForms.Remove(normNumber);
                };

                form.DataContext = inCallData;
            }
            else
            {
                form = InCallForms[normNumber];
                InCallData oldData = form.DataContext as InCallData;
                // For an open form only Action changes. A new InCallData takes Action from the
                // event and keeps the number, type and URL of the data first shown.
                form.DataContext = new InCallData()
                {
                    Action = inCallData.Action,
                    PhoneNumber = oldData.PhoneNumber,
                    Type = oldData.Type,
                    Url = oldData.Url
                };
            }

            // ShowDialog blocks until the form closes and cannot be called on a window that is
            // already showing. A repeat event for a visible form therefore only updates its data.
            if (!form.IsVisible)
            {
                form.ShowDialog();
            }
        }

        public void IncomingSms(string phoneNumber, string message)
        {
            string normNumber = PhoneFinder.NormalizePhone(phoneNumber);
            IncomingSmsForm form = null;

            StringBuilder mes = new StringBuilder();

            if (!InSmsForms.ContainsKey(normNumber))
            {
                form = new IncomingSmsForm();
                InSmsForms[normNumber] = form;

                form.Closed += (object sender, EventArgs e) =>
                {
                    InSmsForms.Remove(normNumber);
                };
            }
            else
            {
                form = InSmsForms[normNumber];
                InSmsData oldData = form.DataContext as InSmsData;
                if (oldData!=null)
                {
                    mes.Append(oldData.Message);
                    mes.AppendLine();
                }
            }

            // Each SMS adds a line made of the local short time, a space and the text. Example: a
            // form showing "10:01 Hi" that receives "Ok" at 10:05 shows "10:01 Hi", a line break,
            // then "10:05 Ok".
            mes.Append(DateTime.Now.ToShortTimeString());
            mes.Append(" ");
            mes.Append(message);

            // The number is stored as received, not normalized.
            InSmsData newData = new InSmsData()
            {
                PhoneNumber = phoneNumber,
                Message = mes.ToString()
            };
            form.DataContext = newData;

            if (!form.IsVisible)
            {
                form.ShowDialog();
            }
        }

        public void IncomingFax(InFaxData inFaxData)
        {
            string normNumber = PhoneFinder.NormalizePhone(inFaxData.SenderPhoneNumber);
            IncomingFaxForm form = null;

            if (!InFaxForms.ContainsKey(normNumber))
            {
                form = new IncomingFaxForm();
                InFaxForms[normNumber] = form;
                form.Closed += (object sender, EventArgs e) =>
                {
                    InFaxForms.Remove(normNumber);
                };
                form.DataContext = inFaxData;
            }
            else
            {
                // A repeat fax from an open form's number leaves that form's data unchanged, so
                // the new InFaxData is not shown.
                form = InFaxForms[normNumber];
            }

            if (!form.IsVisible)
            {
                form.ShowDialog();
            }
        }
    }
}

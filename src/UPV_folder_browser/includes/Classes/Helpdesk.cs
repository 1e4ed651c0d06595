/*
 * Reads a helpdesk XML file into three static fields: labelled phone lines, HTML mailto links and
 * availability text. FormatHelpDeskText later joins them into one HTML block. Initialize must run
 * first, or the output is empty. The state is static and shared by every caller, and each
 * Initialize call appends to the lists rather than replacing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.ComponentModel.DataAnnotations;

namespace UPV_folder_browser.includes.Classes
{
    public static class Helpdesk
    {
        public static List<string> PhoneBook = new List<string>();
        public static List<string> Emails = new List<string>();
        public static string Availability = "";

        /// <summary>
        /// Set only after all three fill steps finish, so it stays false if loading or parsing the
        /// file throws.
        /// </summary>
        public static bool Initialized = false;

        public static void Initialize(string filename)
        {
            var doc = XDocument.Load(filename);
            FillPhoneBook(doc);
            FillEmailList(doc);
            FillAvailability(doc);
            Initialized = true;
        }

        private static void FillPhoneBook(XDocument helpdesk)
        {
            // Takes every Telephone element at any depth; a missing Id yields "" and the generic
            // label, so <Telephone Id="Office">123</Telephone> becomes "Office: 123" and an
            // unnamed one becomes "Telephone: 123".
            foreach (
                (string id, string number) nameNumberPair in
                    from nm in helpdesk.Descendants("Telephone")
                    select (nm.Attribute("Id") == null ? "" : nm.Attribute("Id").Value, nm.Value))
            {
                string text = "";
                if (string.IsNullOrEmpty(nameNumberPair.id))
                {
                    text = "Telephone: ";
                }
                else
                {
                    text = nameNumberPair.id + ": ";
                }
                PhoneBook.Add(text + nameNumberPair.number);
            }
        }

        private static void FillEmailList(XDocument helpdesk)
        {
            foreach ((string id, string address) nameAddressPair in
                from nm in helpdesk.Descendants("Email")
                select (nm.Attribute("Id") == null ? null : nm.Attribute("Id").Value, nm.Value))
            {
                // Addresses that fail the data-annotation email check are skipped entirely and
                // never reach the list.
                EmailAddressAttribute myEmail = new EmailAddressAttribute();

                if (myEmail.IsValid(nameAddressPair.address) == false)
                {
                    continue;
                }

                string text = "";
                if (string.IsNullOrEmpty(nameAddressPair.id))
                {
                    text = "Email: ";
                }
                else
                {
                    text = nameAddressPair.id + ": ";
                }

                // The address is both the mailto target and the visible link text, prefixed by the
                // Id label or "Email: ".
                Emails.Add(text + "<a href=\"" + "mailto:" + nameAddressPair.address + "\">" + nameAddressPair.address + "</a>");
            }
        }

            private static void FillAvailability(XDocument helpdesk)
        {
            var availabilityInfo = helpdesk.Descendants("Available");
            // Only the first Available element is used; with none, Availability keeps its current
            // value, initially empty.
            if (availabilityInfo.Any())
            {
                Availability = availabilityInfo.First().Value;
                // format as multiline text
                Availability = Availability.Replace("\n", "<br>").Replace("\r\n", "<br>").Replace("\r", "<br>");
            }
        }

        /// <summary>
        /// Availability comes first, and each non-empty group starts with an extra &lt;br&gt; as a
        /// blank-line separator. For example, "Mon-Fri" plus one phone gives
        /// "&lt;h3&gt;HELPDESK&lt;/h3&gt;Mon-Fri&lt;br&gt;&lt;br&gt;Telephone: 1". The heading is
        /// added only when something was collected.
        /// </summary>
        public static string FormatHelpDeskText()
        {
            string helpdeskText = Helpdesk.Availability;
            if (Helpdesk.PhoneBook.Any())
            {
                helpdeskText += "<br>";
                foreach (string number in Helpdesk.PhoneBook)
                {
                    helpdeskText += "<br>" + number;
                }
            }
            if (Helpdesk.Emails.Any())
            {
                helpdeskText += "<br>";
                foreach (string email in Helpdesk.Emails)
                {
                    helpdeskText += "<br>" + email;
                }
            }

            if (!string.IsNullOrEmpty(helpdeskText))
            {
                helpdeskText = "<h3>HELPDESK</h3>" + helpdeskText;
            }

            return helpdeskText;
        }
    }
}

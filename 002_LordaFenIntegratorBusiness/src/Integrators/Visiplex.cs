/*
 * Turns one fixed-width Visiplex text line into a VisiplexMessage and posts it as JSON to the
 * integrator API. ParseLine produces the message that SubmitMessagetoAPI sends.
 */
using System;
using System.Globalization;
using LordaFen.Integrator.Types.Visiplex;

using LordaFen.Integrator.Types;
using System.Net;
using Newtonsoft.Json;

namespace LordaFen.Integrator.Business.Integrators
{
    public class Visiplex
    {
        public VisiplexMessage ParseLine(string line)
        {

            VisiplexMessage message = new VisiplexMessage();

            // Columns are address 0–7, time 8–15, date 17–24, mode 26–34, type 35–43, bitrate
            // 44–48, and message from 49 to the end; a line shorter than 49 characters throws.
            message.Address = line.Substring(0, 8).Trim();
            message.Time = line.Substring(8, 8).Trim();
            message.Date = line.Substring(17, 8).Trim();
            message.Mode = line.Substring(26, 9).Trim();
            message.Type = line.Substring(35, 9).Trim();
            message.Bitrate = line.Substring(44, 5).Trim();
            message.Message = line.Substring(49);
            // The date is read as dd?mm?yy by position and rebuilt as mm/dd/yy for the invariant
            // culture. The parsed value is treated as local time before it is converted to UTC.
            string dd = message.Date.Substring(0, 2);
            string mm = message.Date.Substring(3, 2);
            string yy = message.Date.Substring(6, 2);
            message.MessageDateTimeUTC = DateTime.Parse(mm + "/" + dd + "/" + yy + " " + message.Time, CultureInfo.InvariantCulture).ToUniversalTime();
            return message;


        }

        public void SubmitMessagetoAPI(VisiplexMessage message, string integratorAPIURL)
        {
            using (WebClient wc = new WebClient())
            {
                System.Diagnostics.Debug.WriteLine("Posting message to: " + integratorAPIURL + Environment.NewLine);
                string json = JsonConvert.SerializeObject(message);
                System.Diagnostics.Debug.WriteLine("Message to post: " + json);
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.UploadString(integratorAPIURL + "/Integrator/VisiplexMessage", "POST", json);
               
            }
          
        }



    }
}

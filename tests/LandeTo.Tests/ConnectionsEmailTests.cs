/*
 * Tests the mail chain. A mail definition sits in tb_email_user. A run of it for a group sits in
 * tb_email, addressed by exec_group, exec_status_key and email_id. Attachments under the same
 * three keys plus attach_exec_group sit in tb_email_attach, and send-log rows sit in
 * tb_email_send_log. Rows are deleted children first, through the API and again with direct SQL in
 * finally, so a failed step does not leave rows behind.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LandeTo.Tests
{
    public class ConnectionsEmailTests
    {
        [Fact]
        public void AMailIsSetForAGroupWithAttachmentsAndItsSendLogIsRead()
        {
            string email_id = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string group = "G" + email_id;
            // The three key fields of the tb_email row, reused as the query for reading, scripting
            // and deleting it and its child rows.
            string keys = "exec_group=" + group + "&exec_status_key=048|F&email_id=" + email_id;
            using (Api api = Api.Admin())
            {
                try
                {
                    JObject mail = api.Send(HttpMethod.Post, "api/EmailUser", new { email_id, email_desc = "日報", subject = "S" + email_id, body = "b", toaddress = "a@example.org" });
                    Assert.False((bool)mail["DidError"], (string)mail["ErrorMessage"]);
                    // The PUT changes the subject, and the keyword search below then finds the row
                    // by the new subject.
                    api.Send(HttpMethod.Put, "api/EmailUser?email_id=" + email_id, new { email_desc = "日報", subject = "改" + email_id, toaddress = "a@example.org" });
                    // PATCH adds ccaddress and keeps the fields the PUT set.
                    api.Send(new HttpMethod("PATCH"), "api/EmailUser?email_id=" + email_id, new { ccaddress = "c@example.org" });
                    JObject listed = api.Send(HttpMethod.Get, "api/EmailUser?keyword=改" + email_id);
                    Assert.Equal("c@example.org", (string)listed["Model"].Single()["ccaddress"]);
                    Assert.Contains("'改" + email_id + "'", (string)api.Send(HttpMethod.Get, "api/EmailUser/get_insert_sql?email_id=" + email_id)["Model"]);
                    Assert.StartsWith("UPDATE tb_email_user SET", (string)api.Send(HttpMethod.Get, "api/EmailUser/get_update_sql?email_id=" + email_id)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Post, "api/Email", new { exec_group = group, exec_status_key = "048|F", email_id })["DidError"]);
                    // The list form takes the parent group as pexec_group and returns the status
                    // description for 048|F. The plain key form below returns one object instead
                    // of a list.
                    Assert.Equal("寄送失敗", (string)api.Send(HttpMethod.Get, "api/Email?pexec_group=" + group)["Model"].Single()["exec_status"]);
                    Assert.Equal(email_id, (string)api.Send(HttpMethod.Get, "api/Email?" + keys)["Model"]["email_id"]);
                    Assert.StartsWith("INSERT INTO tb_email (", (string)api.Send(HttpMethod.Get, "api/Email/get_insert_sql?" + keys)["Model"]);

                    Assert.False((bool)api.Send(HttpMethod.Post, "api/EmailAttach", new { exec_group = group, exec_status_key = "048|F", email_id, attach_exec_group = "A" + group })["DidError"]);
                    // The attachment listing takes the parent keys with a p prefix, plus a keyword
                    // on the attachment group.
                    JObject attaches = api.Send(HttpMethod.Get, "api/EmailAttach?pexec_group=" + group + "&pexec_status_key=048|F&pemail_id=" + email_id + "&keyword=A" + group);
                    Assert.Equal(1, (int)attaches["TotalRows"]);
                    Assert.Equal("A" + group, (string)api.Send(HttpMethod.Get, "api/EmailAttach?" + keys + "&attach_exec_group=A" + group)["Model"]["attach_exec_group"]);
                    Assert.Contains("\"attach_exec_group\" = 'A" + group + "'", (string)api.Send(HttpMethod.Get, "api/EmailAttach/get_update_sql?" + keys + "&attach_exec_group=A" + group)["Model"]);

                    // Writes two send-log rows directly under the same run keys, one with send
                    // status 048|S and one with 048|F.
                    Api.Scalar("INSERT INTO tb_email_send_log (exec_group, exec_status_key, email_id, send_status_key, send_time) VALUES (@p0, '048|F', @p1, '048|S', now()), (@p0, '048|F', @p1, '048|F', now())", group, email_id);
                    Assert.Equal(2, (int)api.Send(HttpMethod.Get, "api/EmailSendLog?" + keys)["TotalRows"]);
                    // The keyword matches only the 048|S row, as the assertion on its
                    // send_status_key confirms.
                    JObject sent = api.Send(HttpMethod.Get, "api/EmailSendLog?" + keys + "&keyword=成功");
                    Assert.Equal("048|S", (string)sent["Model"].Single()["send_status_key"]);
                    // The same group and mail under another run status has no log rows, so the log
                    // is filtered on all three keys.
                    Assert.Equal(0, (int)api.Send(HttpMethod.Get, "api/EmailSendLog?exec_group=" + group + "&exec_status_key=048|S&email_id=" + email_id)["TotalRows"]);

                    // Deletes child before parent: the attachment, then the run, then the
                    // definition.
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/EmailAttach?" + keys + "&attach_exec_group=A" + group)["DidError"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/Email?" + keys)["DidError"]);
                    Assert.False((bool)api.Send(HttpMethod.Delete, "api/EmailUser?email_id=" + email_id)["DidError"]);
                    Assert.Equal(JTokenType.Null, api.Send(HttpMethod.Get, "api/EmailUser?email_id=" + email_id)["Model"].Type);
                }
                finally
                {
                    // Same child-first order as the API deletes. Each statement simply removes
                    // nothing when the rows are already gone.
                    Api.Scalar("DELETE FROM tb_email_send_log WHERE exec_group = @p0", group);
                    Api.Scalar("DELETE FROM tb_email_attach WHERE exec_group = @p0", group);
                    Api.Scalar("DELETE FROM tb_email WHERE exec_group = @p0", group);
                    Api.Scalar("DELETE FROM tb_email_user WHERE email_id = @p0", email_id);
                }
            }
        }

        /// <summary>
        /// A missing row is reported through Message on delete, ErrorMessage on the script request
        /// and DidError on PATCH.
        /// </summary>
        [Fact]
        public void MissingMailsAreReported()
        {
            using (Api api = Api.Admin())
            {
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Delete, "api/Email?exec_group=no&exec_status_key=no&email_id=no")["Message"]);
                Assert.Equal("查無資料", (string)api.Send(HttpMethod.Get, "api/EmailUser/get_insert_sql?email_id=no-such-mail")["ErrorMessage"]);
                Assert.True((bool)api.Send(new HttpMethod("PATCH"), "api/EmailUser?email_id=no-such-mail", new { subject = "x" })["DidError"]);
            }
        }
    }
}

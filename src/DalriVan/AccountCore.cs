/*
 * Runs a one-shot local HTTP listener on the loopback address that waits for a browser redirect to
 * an expected path, answers it with a small HTML page, and returns the matched path or its query
 * parameters. A set of self-checks then covers query parsing, QR encoding, JSON helpers and game
 * access rules. Wait and WaitAny both go through Accept, which loops over incoming connections
 * until a request hits an accepted route, the timeout fires or the caller cancels. Requests to
 * other paths get a 404 and the loop keeps waiting. The checks replace the global config and
 * account, then restore them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace DalriVan
{
    public sealed class Loopback : IDisposable
    {
        readonly TcpListener listener;
        public Loopback(int port)
        {
            listener=new TcpListener(IPAddress.Loopback,port);
            // Starting in the constructor makes a busy port fail at once as an AccountException,
            // not later inside Accept.
            try{listener.Start();}catch(SocketException){throw new AccountException("พอร์ต "+port+" ถูกใช้งานอยู่ ปิดหน้าต่างชำระเงิน/ล็อกอินอื่นแล้วลองใหม่");}
        }

        public async Task<Dictionary<string,string>> Wait(string path,TimeSpan timeout,System.Threading.CancellationToken token,string message)
        {Dictionary<string,string> query=null;await Accept(new[]{path},timeout,token,message,q=>query=q);return query;}

        public async Task<string> WaitAny(string[] paths,TimeSpan timeout,System.Threading.CancellationToken token,string message)
        {return await Accept(paths,timeout,token,message,null);}

        async Task<string> Accept(string[] paths,TimeSpan timeout,System.Threading.CancellationToken token,string message,Action<Dictionary<string,string>> onQuery)
        {
            // Linking lets either the caller's token or the timeout end the wait.
            using(var linked=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token)){
            linked.CancelAfter(timeout);
            // AcceptTcpClientAsync takes no token, so stopping the listener on cancellation is
            // what makes the pending accept fail.
            using(linked.Token.Register(new Action(StopListening)))
            {
            while(true)
            {
                TcpClient client;
                try{client=await listener.AcceptTcpClientAsync();}
                catch(Exception){linked.Token.ThrowIfCancellationRequested();throw;}
                using(client)
                {
                // The five-second read timeout keeps a silent connection from blocking the loop.
                var stream=client.GetStream();stream.ReadTimeout=5000;
                string requestLine;try{requestLine=ReadLine(stream);}catch{continue;} // this client hung up or never sent anything
                if(string.IsNullOrEmpty(requestLine))continue;
                // Drains header lines up to the blank line, and errors are ignored because only
                // the request line is used.
                try{while(ReadLine(stream).Length>0);}catch{}
                var parts=(requestLine??"").Split(' ');
                // "GET /cb?code=x HTTP/1.1" gives target "/cb?code=x", route "/cb" and rawQuery
                // "code=x", and a line with no space falls back to "/".
                var target=parts.Length>1?parts[1]:"/";var q=target.IndexOf('?');
                var route=q<0?target:target.Substring(0,q);
                var rawQuery=q<0?"":target.Substring(q+1);
                // The route must match exactly and case-sensitively, and the query plays no part.
                var accepted=paths.Contains(route);
                var page="<!doctype html><meta charset='utf-8'><title>DalriVan</title><body style='background:#00101F;color:#fff;font-family:Segoe UI,sans-serif;display:grid;place-items:center;height:90vh'><div style='text-align:center'><h2>"+(accepted?WebUtility.HtmlEncode(AppLanguage.T(message)):"DalriVan")+"</h2><p style='color:#88AAC9'>"+WebUtility.HtmlEncode(AppLanguage.T("ปิดแท็บนี้ได้"))+"</p></div>";
                var body=Encoding.UTF8.GetBytes(page);
                // Content-Length counts the UTF-8 bytes of the body, not its characters, so
                // non-ASCII text is sized correctly.
                var header=Encoding.ASCII.GetBytes("HTTP/1.1 "+(accepted?"200 OK":"404 Not Found")+"\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n");
                try{stream.Write(header,0,header.Length);stream.Write(body,0,body.Length);stream.Flush();}catch{}
                CloseGently(client);
                // The page is sent before returning, so the browser gets its reply even though the
                // caller moves on.
                if(!accepted)continue;
                if(onQuery!=null)onQuery(ParseQuery(rawQuery));
                return route;
                }
            }
            }}
        }

        // ปิดแบบต้อนรับ: ส่งผลลัพธ์เสร็จอาจมี favicon ต่อท้ายในบัฟเฟอร์อยู่
        static void CloseGently(TcpClient client)
        {
            try{
                // Shutting down the send side, then reading for up to a second, drains anything
                // the browser still sends so the close does not reset the connection and lose the
                // page.
                client.Client.Shutdown(SocketShutdown.Send);
                var sink=new byte[512];client.Client.ReceiveTimeout=1000;
                var stop=DateTime.UtcNow.AddSeconds(1);
                while(DateTime.UtcNow<stop)if(client.Client.Receive(sink)<=0)break;
            }catch{}
        }

        static string ReadLine(Stream s)
        {
            var sb=new StringBuilder();
            int c;
            // Each byte is cast straight to a char, so only ASCII reads correctly. Reading stops
            // at LF, at end of stream or at 8192 characters, and CR is dropped. An immediate end
            // of stream gives an empty string, which Accept skips.
            while(sb.Length<8192&&(c=s.ReadByte())>=0)
            {
                if(c=='\n')break;
                if(c!='\r')sb.Append((char)c);
            }
            return sb.ToString();
        }

        public static Dictionary<string,string> ParseQuery(string qs)
        {
            var d=new Dictionary<string,string>();
            foreach(var part in (qs??"").Split(new[]{'&'},StringSplitOptions.RemoveEmptyEntries))
            {
                var eq=part.IndexOf('=');
                // '+' is turned into a space before unescaping, so "a%2Bb" becomes "a+b" while
                // "1+2" becomes "1 2". A part without '=' maps to an empty value, and a repeated
                // key keeps its last value.
                var k=Uri.UnescapeDataString((eq<0?part:part.Substring(0,eq)).Replace('+',' '));
                d[k]=eq<0?"":Uri.UnescapeDataString(part.Substring(eq+1).Replace('+',' '));
            }
            return d;
        }

        /// <summary>
        /// Both stop paths swallow errors, so stopping on cancellation and again on Dispose does no
        /// harm.
        /// </summary>
        public void Dispose(){try{listener.Stop();}catch{}}
        void StopListening(){try{listener.Stop();}catch{}}
    }

    public static class AccountTests
    {
        /// <summary>
        /// The first failed check throws and ends Run, but finally still restores the globals.
        /// </summary>
        static void Assert(bool b,string name){if(!b)throw new Exception("FAIL: "+name);}
        public static void Run()
        {
            var oldConfig=AccountConfig.Current;var oldAccount=AccountService.Current;
            try
            {
                var m=QrCode.Encode("00020101021229370016A0000006770101110113006681234567853037645406690.005802TH63041064");
                // 37 modules per side means version 5, and [7,7] lies in the light separator just
                // outside the top-left finder.
                Assert(m.GetLength(0)==37&&m[0,0]&&m[6,6]&&!m[7,7],"PromptPay QR is version 5 with finder patterns");
                var q=Loopback.ParseQuery("code=a%2Bb&x=1+2&error_description=Bad%20thing");
                Assert(q["code"]=="a+b"&&q["x"]=="1 2"&&q["error_description"]=="Bad thing","OAuth callback query parsing");
                var o=J.Obj("{\"dravolia_id\":12345678,\"is_vip\":true,\"amount\":690.5,\"vip_until\":\"2030-01-02T03:04:05+00:00\"}");
                // 690.5 is compared as 6905m/10m so the check is exact in decimal.
                Assert(J.L(o,"dravolia_id")==12345678&&J.B(o,"is_vip")&&J.M(o,"amount")==6905m/10m&&J.T(o,"vip_until").Value== new DateTime(2030,1,2,3,4,5,DateTimeKind.Utc),"JSON helpers");

                var free=new Game{id="a",access="free"};var paid=new Game{id="b"};
                AccountConfig.Current=new AccountConfig();
                // With an empty config, CanPlay leaves every game open.
                Assert(AccountService.CanPlay(paid),"no account.json keeps every game open");
                AccountConfig.Current=new AccountConfig{supabaseUrl="https://example.supabase.co",anonKey="k"};
                AccountService.Current=null;Assert(!AccountService.CanPlay(free)&&!AccountService.CanPlay(paid),"signed out cannot play");
                AccountService.Current=new Account{role="user",checkedAt=DateTime.UtcNow};
                Assert(AccountService.CanPlay(free)&&!AccountService.CanPlay(paid),"free game open, paid game locked");
                // VIP is retired: none of these written values may unlock a paid game.
                AccountService.Current.vipUntil=DateTime.UtcNow.AddDays(3);
                Assert(!AccountService.CanPlay(paid),"old VIP field no longer unlocks games");
                AccountService.Current.role="admin";
                Assert(AccountService.CanPlay(paid),"admin plays everything");
                AccountService.Current=new Account{role="user",checkedAt=DateTime.UtcNow};
                // Each entry maps a game id to an expiry. A future time grants access, and the
                // past time set below locks the game again.
                AccountService.Current.games["b"]=DateTime.UtcNow.AddDays(30);
                Assert(AccountService.CanPlay(paid)&&!AccountService.CanPlay(new Game{id="c"}),"bought game plays, others stay locked");
                AccountService.Current.games["b"]=DateTime.UtcNow.AddMinutes(-1);
                Assert(!AccountService.CanPlay(paid),"expired game locked");
            }
            finally{AccountConfig.Current=oldConfig;AccountService.Current=oldAccount;}
        }
    }
}

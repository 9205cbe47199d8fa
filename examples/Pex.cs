using System;
using InterSystems.EnsLib.PEX;

namespace Example
{
    // One business service, process and operation, loaded by the gateway (004) and driven by the
    // production: the service sends each input, waiting, to the process; the process passes it on
    // to the operation without waiting and answers in OnResponse; the operation does the work.

    public class PexRequest : Message
    {
        public string Text;
    }

    public class PexResponse : Message
    {
        public string Text;
        public int Length;
    }

    public class PexService : BusinessService
    {
        public string Target = "Process";

        public override void OnInit()
        {
            LOGINFO("sending to " + Target);
        }

        public override void OnTearDown()
        {
            LOGINFO("stopped");
        }

        public override object OnProcessInput(object messageInput)
        {
            PexResponse response = (PexResponse)SendRequestSync(Target, new PexRequest { Text = (string)messageInput });
            return response.Text + " (" + response.Length + ")";
        }
    }

    public class PexProcess : BusinessProcess
    {
        public string Target = "Operation";

        [Persistent]
        public int Requests;

        public override void OnInit()
        {
        }

        public override void OnTearDown()
        {
            LOGINFO(Requests + " requests");
        }

        public override object OnRequest(object request)
        {
            Requests++;
            SendRequestAsync(Target, (PexRequest)request, true, "request " + Requests);
            return null;
        }

        public override object OnResponse(object request, object response, object callRequest, object callResponse, string completionKey)
        {
            PexResponse r = (PexResponse)callResponse;
            Reply(new PexResponse { Text = r.Text + " [" + completionKey + "]", Length = r.Length });
            return null;
        }

        public override object OnComplete(object request, object response)
        {
            return null;
        }
    }

    public class PexOperation : BusinessOperation
    {
        public override void OnInit()
        {
        }

        public override void OnTearDown()
        {
        }

        public override object OnMessage(object request)
        {
            string text = ((PexRequest)request).Text;
            Console.WriteLine("operation: " + text);
            // with an outbound adapter, the adapter measures the text
            int length = Adapter.irisHandle == null ? text.Length : Convert.ToInt32(Adapter.invoke("CountLetters", text));
            return new PexResponse { Text = text.ToUpperInvariant(), Length = length };
        }
    }

    /// <summary>Polled by the production: hands each word of its Text setting to its business service.</summary>
    public class PexInboundAdapter : InboundAdapter
    {
        public string Text = "";

        public override void OnInit()
        {
        }

        public override void OnTearDown()
        {
        }

        public override void OnTask()
        {
            string[] words = Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Text = "";
            foreach (string word in words)
                Console.WriteLine("inbound adapter: " + word + " -> " + BusinessHost.ProcessInput(word));
            Console.WriteLine("inbound adapter: " + words.Length + " words");
        }
    }

    /// <summary>Its operation calls it through Adapter.invoke.</summary>
    public class PexOutboundAdapter : OutboundAdapter
    {
        public override void OnInit()
        {
        }

        public override void OnTearDown()
        {
        }

        public int CountLetters(string text)
        {
            int n = 0;
            foreach (char c in text)
                if (char.IsLetter(c)) n++;
            return n;
        }
    }
}

/*
 * Produces a hex SM2 signature over a request's data map: non-empty entries of the "data"
 * dictionary are sorted by key and joined as key=value pairs separated by ampersands. That string
 * is then signed with the request's private key, using userId as the signer ID.
 */
using io.soft.algorithm.api;
using io.soft.algorithm.util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SMx
{
    public class elvino
    {
        public static string BuildRequest(g.xdic rq)
        {
            StringBuilder strBuilder = new StringBuilder();
            string appId = rq.GetString("appId");
            string appSecret = rq.GetString("appSecret");

            string userId = rq.GetString("userId");
            string private_key = rq.GetString("private_key");
            string pub_key_str_x = rq.GetString("pub_key_str_x");
            string pub_key_str_y = rq.GetString("pub_key_str_y");

            g.xdic xd1 = rq["data"] as g.xdic;

            // An empty userId or private_key string stops the request before any key is parsed.
            if (userId == string.Empty) throw new Exception("userId为空,不允许继续!");
            if (private_key == string.Empty) throw new Exception("private_key,不允许继续");

            byte[] pubkeyxy = Hex.decode(pub_key_str_x);
            byte[] privatekey = Hex.decode(private_key);
            SM2 sm2 = SM2.newInstance(null, privatekey);

            // 拼装signPlain
            IOrderedEnumerable<KeyValuePair<string, object>> props = from s in xd1 orderby s.Key select s;

            // Keys are taken in ascending order, so {b=2, a=1, c=""} yields a=1&b=2&, and the
            // empty c is skipped.
            foreach (KeyValuePair<string, object> ss in props)
            {
                if (ss.Value == null || ss.Value.ToString() == string.Empty) continue;
                strBuilder.Append(ss.Key + "=" + ss.Value.ToString() + "&");
            }
            // Drops the trailing ampersand, which assumes at least one pair was appended.
            strBuilder.Length--;
            string signPlain = strBuilder.ToString();
            byte[] signBase64 = sm2.sign(com.welrarex.opensdk.util.WelrarexUtil.getJavaBytes(signPlain), com.welrarex.opensdk.util.WelrarexUtil.getJavaBytes(userId));
            string sign = Hex.encode(signBase64);
            return sign;
        }
    }
}

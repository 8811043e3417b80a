/*
 * Builds signed GET requests for the cloud DNS API from plain request objects. A request class's
 * type name becomes the Action, and its non-null public properties become parameters;
 * EntityAttribute marks the properties that must not be null. AliyunApi.invoke merges these with
 * the client's own public properties, then signs the sorted set with HMAC-SHA1 keyed by
 * AccessKeySecret. It then fetches Host with the resulting query string. The public invoke
 * overloads store the Action field before calling the private invoke, which reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using g;

namespace g.aliyun
{
    public enum ResultType
    {
        XML,
        JSON,
    }
    public enum RecordStatus
    {
        Enable,
        Disable
    }
    public enum RecordType
    {
        A, CNAME,
        AAAA,
    }
    /// <summary>
    /// When Required is true, obj2dic throws if the property's value is null instead of skipping
    /// it.
    /// </summary>
    public class EntityAttribute : Attribute
    {
        public bool Required { get; set; } = false;
    }
    public class RecordBase
    {
        [Entity(Required = true)]
        public string RR { get; set; }
        [Entity(Required = true)]
        public string Value { get; set; }
        /// <summary>
        /// Nullable, so an unset value is skipped by obj2dic rather than sent as 0.
        /// </summary>
        public long? TTL { get; set; }
        public long? Priority { get; set; }
        /// <summary>
        /// Required never fires on this non-nullable enum; Type is always sent, as "A" unless set.
        /// </summary>
        [Entity(Required = true)]
        public RecordType Type { get; set; }=RecordType.A;
        public string Line { get; set; } = null;
    }

    public class AddDomainRecord : RecordBase
    {
        [Entity(Required = true)]
        public string DomainName { get; set; }

        public AddDomainRecord(string name, string rr, string value)
        {
            DomainName = name;
            RR = rr;
            Value = value;
        }
        public AddDomainRecord(string name, string rr, string value, RecordType type)
        {
            DomainName = name;
            RR = rr;
            Value = value;
            Type = type;
        }
    }
    public class DeleteDomainRecord
    {
        [Entity(Required = true)]
        public string RecordId { get; set; }

    }

    public class UpdateDomainRecord : RecordBase
    {
        [Entity(Required = true)]
        public string RecordId { get; set; }

        public UpdateDomainRecord(string recordid, string rr, string value)
        {
            RecordId = recordid;
            RR = rr;
            Value = value;
        }

        public UpdateDomainRecord(string recordid, string rr, string value, RecordType type)
        {
            RecordId = recordid;
            RR = rr;
            Value = value;
            Type = type;
        }
    }

    public class SetDomainRecordStatus
    {
        [Entity(Required = true)]
        public string RecordId { get; set; }
        [Entity(Required = true)]
        public RecordStatus Status { get; set; }
    }

    public class DescribeDomainRecords
    {
        [Entity(Required = true)]
        public string DomainName { get; set; }
        public long? PageNumber { get; set; }
        public long? PageSize { get; set; }
        public string RRKeyWord { get; set; }
        public string TypeKeyWord { get; set; }
        public string ValueKeyWord { get; set; }
    }

    public class DescribeDomainRecordInfo
    {
        [Entity(Required = true)]
        public string RecordId { get; set; }
    }
    public class DescribeSubDomainRecords
    {
        [Entity(Required = true)]
        public string SubDomain { get; set; }
        public long? PageNumber { get; set; }
        public long? PageSize { get; set; }
        /// <summary>
        /// Null by default, so the type filter is omitted unless set; when set, the enum name is
        /// sent, such as "AAAA".
        /// </summary>
        public RecordType? Type { get; set; }=null;
    }
    public class DeleteSubDomainRecords
    {
        [Entity(Required = true)]
        public string DomainName { get; set; }
        [Entity(Required = true)]
        public string RR { get; set; }
        public RecordType Type { get; set; }
    }
    public class DescribeRecordLogs
    {

    }
    /// <summary>
    /// Its own public properties are copied into every request by obj2dic(dic, this), so any public
    /// property added here also becomes a request parameter.
    /// </summary>
    public class AliyunApi
    {
        private string Action;
        /// <summary>
        /// 可选参数，返回值的数据格式，支持JSON和XML。
        /// </summary>
        public ResultType Format { get; set; }
        /// <summary>
        ///  必填参数，API版本号，使用YYYY-MM-DD日期格式。
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// 必选参数
        /// </summary>
        public string AccessKeyId { get; set; }
        /// <summary>
        /// 必填参数
        /// </summary>
        public string SignatureMethod { get; set; }
        public string Timestamp { get; set; }
        /// <summary>
        /// 必选参数
        /// </summary>
        public string SignatureVersion { get; set; }
        /// <summary>
        /// 唯一随机数
        /// 用于防止网络重放攻击。用户在不同请求间要使用不同的随机数值。
        /// </summary>
        public string SignatureNonce { get; set; }

        // Fields, not properties: obj2dic sends every public property as a request field.
        public string AccessKeySecret;
        public string Host = xcfg.Default.GetString("aliyun.dns", "https://alidns.aliyuncs.com");

        /// <summary>
        /// The request's class name becomes the Action; for example, an UpdateDomainRecord sends
        /// Action=UpdateDomainRecord.
        /// </summary>
        public xhttpresult invoke(object api)
        {
            return invoke(api.GetType().Name,api);
        }
        public xhttpresult invoke(string action, object api)
        {
            Action = action;
            return invoke((idic) => obj2dic(idic,api));
        }
        /// <summary>
        /// Pairs are copied as given through the indexer, so a key named "Action" replaces the one
        /// set above.
        /// </summary>
        public xhttpresult invoke(string action,Dictionary<string,string> dic)
        {
            Action = action;
            return invoke((idic) => {
                foreach (var m in dic)
                {
                    idic[m.Key] = m.Value;
                }
            });
        }
        /// <summary>
        /// Action goes in first, then the request's fields via fill, then the client's properties.
        /// obj2dic uses Dictionary.Add, so a request property that shares a name with a client
        /// property throws. The URL lists parameters in dictionary order, while the signature is
        /// computed over a sorted copy.
        /// </summary>
        private xhttpresult invoke(Action<Dictionary<string, string>> fill)
        {
            StringBuilder sb = new StringBuilder();
            Dictionary<string, string> dic = new Dictionary<string, string>()
            {
                { "Action", Action },
            };
            fill(dic);
            obj2dic(dic, this);
            
            foreach (var m in dic)
            {
                // Each pair ends with "&", so the Signature parameter can be appended directly
                // afterwards.
                sb.Append(m.Key+"="+m.Value+"&");
            }
            string signaturestr = sha1(dic, AccessKeySecret);
            sb.Append("Signature=" + encode(signaturestr));
            string req = Host + "/?" + sb.ToString();
            var result= xhttp.get3(req);
            return result;
        }
        /// <summary>
        /// Adds each public property with a non-null value as its percent-encoded ToString, so
        /// enums go by name, such as Format as "JSON". A null property marked Required throws
        /// "&lt;name&gt; required"; other nulls are skipped.
        /// </summary>
        private static void obj2dic(Dictionary<string,string> dic, object obj)
        {
            Type type1 = obj.GetType();
            PropertyInfo[] props = type1.GetProperties();
            foreach (PropertyInfo prop in props)
            {
                var val = prop.GetValue(obj, null);
                var attrs = prop.GetCustomAttributes(typeof(EntityAttribute), false);
                bool Required = false;
                if (attrs.Length > 0)
                {
                    EntityAttribute attr = attrs[0] as EntityAttribute;
                    Required = attr.Required;
                }
                if (val == null)
                {
                    if (Required) throw new System.Exception(prop.Name+" required");
                    else continue;
                }
                dic.Add(prop.Name, encode(val.ToString()));
            }
        }
        /// <summary>
        /// Percent-encodes UTF-8 bytes: ASCII letters, digits and - _ . ~ stay as they are, and
        /// every other byte becomes %XX in upper-case hex. For example, "a b/" becomes "a%20b%2F",
        /// and a space is never written as "+".
        /// </summary>
        private static string encode(string str)
        {
            byte[] data = Encoding.UTF8.GetBytes(str);

            StringBuilder sb = new StringBuilder();
            foreach (var b in data)
            {
                if (!((0x30 <= b && b <= 0x39) || (0x41 <= b && b <= 0x5a) || (0x61 <= b && b <= 0x7a) || b == 0x2d || b == 0x5f || b == 0x2e || b == 0x7e))
                {
                    sb.AppendFormat("%{0:X02}", b);
                }
                else
                {
                    sb.Append((char)b);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parameters are sorted by ordinal key and joined as key=value with "&amp;"; the string to
        /// sign is "GET&amp;%2F&amp;" plus that whole string percent-encoded again. The HMAC-SHA1
        /// key is the secret plus "&amp;", and the digest is returned in base64. For B=2 and A=1,
        /// the joined string "A=1&amp;B=2" gives "GET&amp;%2F&amp;A%3D1%26B%3D2".
        /// </summary>
        private static string sha1(Dictionary<string, string> dic , string secret)
        {

            SortedDictionary<string, string> pairs = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var m in dic)
            {
                pairs.Add(m.Key, m.Value);
            }

            StringBuilder sb = new StringBuilder();
            foreach (var m in pairs)
            {
                sb.AppendFormat("{0}={1}&", m.Key, m.Value);
            }
            // Drops the trailing "&"; Action is always present, so there is at least one.
            sb.Length--;

            string to_sign = "GET&" + encode("/") + "&" + encode(sb.ToString());
            return xapi.base64(xapi.hmacsha1(to_sign, secret + "&", Encoding.UTF8));
        }
    }
    
}

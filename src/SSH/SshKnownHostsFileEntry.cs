/*
 * Plain holder for one parsed known_hosts line: host names, key type and key.
 */
namespace ReSI.SSH
{
    public class SshKnownHostsFileEntry
    {
        public string[] Hostnames { get; set; }
        public string KeyType { get; set; }
        public string Key { get; set; }
    }
}

using System;

namespace ReSI.SSH {
  public class SshConnectionHost : IEquatable<SshConnectionHost> {

    /// <summary>
    /// The ID of the center
    /// </summary>
    /// <value>The center ID.</value>
    public string CenterID { get; set; }

    /// <summary>
    /// Address of the connection
    /// </summary>
    /// <value>The address.</value>
    public string Address { get; set; }

    /// <summary>
    /// Port of the connection
    /// </summary>
    /// <value>The port.</value>
    public int Port { get; set; }

    /// <summary>
    /// If true the connector automatically selects this connection
    /// </summary>
    /// <value><c>true</c> if auto select; otherwise, <c>false</c>.</value>
    [System.Xml.Serialization.XmlIgnore]
    public bool AutoSelect { get; set; }

    public bool Equals(SshConnectionHost other) {
      if (other == null) return false;

      // Ordinal, case-sensitive match; AutoSelect is not compared.
      return CenterID == other.CenterID && Address == other.Address && Port == other.Port;
    }

    public override bool Equals(object obj) => Equals(obj as SshConnectionHost);
    /// <summary>
    /// CenterID is left out of the hash; equal hosts still hash alike, and hosts differing only by
    /// center share a bucket but compare unequal.
    /// </summary>
    public override int GetHashCode() => (Address, Port).GetHashCode();
  }
}

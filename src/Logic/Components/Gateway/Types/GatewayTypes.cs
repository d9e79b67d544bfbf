/*
 * Describes a connection broker (id, address), a gateway (id, address, protocol, weight), and a
 * disconnected gateway named by site and gateway id. Their JSON names are set through
 * System.Text.Json attributes. The two structs compare by value: each private Equals compares
 * every field, the object overload and the ==/!= operators route through it, and GetHashCode mixes
 * the same fields with a 397 multiplier.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct ConnectionBroker
    {
        /// <summary>
        /// JsonConstructor lets the deserializer fill the get-only properties through these
        /// parameters, matched to the properties by name.
        /// </summary>
        [JsonConstructor]
        public ConnectionBroker(string id, string address)
        {
            this.Id = id;
            this.Address = address;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        public override string ToString()
        {
            return $"Id: {this.Id}, Address: {this.Address}";
        }

        private bool Equals(ConnectionBroker other)
        {
            // string.Equals compares ordinally, and two nulls are equal, so two default instances
            // are equal.
            return string.Equals(this.Address, other.Address) &&
                   string.Equals(this.Id, other.Id);
        }

        public override bool Equals([NotNullWhen(true)] object? obj) =>
        obj is ConnectionBroker broker && this.Equals(broker);

        public override int GetHashCode()
        {
            // Unchecked lets the multiply wrap instead of throwing. Example: an Address hash of 1
            // and an Id hash of 5 give 1*397 ^ 5 = 392, and a null field counts as 0. String hash
            // codes vary between processes, so these values only hold within one run.
            unchecked
            {
                int hashCode = (this.Address != null ? this.Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.Id != null ? this.Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(ConnectionBroker left, ConnectionBroker right) => left.Equals(right);

        public static bool operator !=(ConnectionBroker left, ConnectionBroker right) => !left.Equals(right);
    }

    public class DisconnectedGateway
    {
        [JsonPropertyName("id")]
        public readonly string ConfigId;

        [JsonPropertyName("site-id")]
        public readonly string SiteId;

        [JsonPropertyName("gw-id")]
        public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            // ConfigId is always this fixed literal; only the site and gateway ids vary per
            // instance.
            this.ConfigId = "staticid";
            this.SiteId = siteId;
            this.GatewayId = gatewayId;
        }
    }

    public readonly struct Gateway
    {
        [JsonConstructor]
        public Gateway(string id, string address, string protocol, int weight)
        {
            this.Id = id;
            this.Address = address;
            this.Protocol = protocol;
            this.Weight = weight;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        [JsonPropertyName("protocol")]
        public string Protocol { get; }

        [JsonPropertyName("weight")]
        public int Weight { get; }

        public override string ToString()
        {
            return $"Id: {this.Id}, Address: {this.Address}, Protocol: {this.Protocol}, Weight: {this.Weight}";
        }

        private bool Equals(Gateway other)
        {
            // All four fields must match, with Weight compared first.
            return this.Weight == other.Weight &&
                   string.Equals(this.Protocol, other.Protocol) &&
                   string.Equals(this.Address, other.Address) &&
                   string.Equals(this.Id, other.Id);
        }

        public override bool Equals([NotNullWhen(true)] object? obj) =>
        obj is Gateway gateway && this.Equals(gateway);

        public override int GetHashCode()
        {
            unchecked
            {
                // Weight seeds the hash. With Weight 2 and all strings null, it gives
                // 2*397*397*397 = 125141546.
                int hashCode = this.Weight;
                hashCode = (hashCode * 397) ^ (this.Protocol != null ? this.Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.Address != null ? this.Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.Id != null ? this.Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// == and != use the same field-wise comparison as Equals.
        /// </summary>
        public static bool operator ==(Gateway left, Gateway right) => left.Equals(right);

        public static bool operator !=(Gateway left, Gateway right) => !left.Equals(right);
    }
}

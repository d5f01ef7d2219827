<?xml version="1.0" encoding="utf-8"?>
<!-- iSCSI port assignment report of a K2 system: the SAN XML of SANNode.PortAssignments becomes
     an HTML page listing each bridge's iSCSI ports with their subscribed bandwidth and the clients
     assigned to them, then each client with its ports. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="yes"/>
  <xsl:key name="primary" match="Device" use="DeviceConfiguration/iSCSIInitiatorConfiguration/Toe1/@IPAddress"/>
  <xsl:key name="backup" match="Device" use="DeviceConfiguration/iSCSIInitiatorConfiguration/Toe2/@IPAddress"/>
  <xsl:template match="/SAN">
    <html>
      <head><title>iSCSI Port Assignments - <xsl:value-of select="@Label"/></title></head>
      <body>
        <h2>iSCSI Port Assignments - <xsl:value-of select="@Label"/></h2>
        <h3>iSCSI bridges</h3>
        <table border="1" cellpadding="3">
          <tr><th>Bridge</th><th>Group</th><th>Port</th><th>IP address</th><th>Subnet mask</th><th>MAC address</th><th>Subscribed (MB/s)</th><th>Clients</th></tr>
          <xsl:for-each select="Device/DeviceConfiguration/iSCSIBridgeConfiguration/iSCSIHBA">
            <tr>
              <td><xsl:value-of select="../../../@Hostname"/></td>
              <td><xsl:choose><xsl:when test="../@IsPrimary = 'True'">Primary</xsl:when><xsl:otherwise>Backup</xsl:otherwise></xsl:choose></td>
              <td><xsl:value-of select="@LogicalId"/></td>
              <td><xsl:value-of select="@IPAddress"/></td>
              <td><xsl:value-of select="@SubnetMask"/></td>
              <td><xsl:value-of select="@MACAddress"/></td>
              <td><xsl:value-of select="@BandwidthSubscribed"/></td>
              <td>
                <xsl:for-each select="key('primary', @IPAddress) | key('backup', @IPAddress)">
                  <xsl:value-of select="@Hostname"/><xsl:if test="position() != last()">, </xsl:if>
                </xsl:for-each>
              </td>
            </tr>
          </xsl:for-each>
        </table>
        <h3>iSCSI clients</h3>
        <table border="1" cellpadding="3">
          <tr><th>Client</th><th>Type</th><th>Bandwidth (MB/s)</th><th>Primary port</th><th>Backup port</th></tr>
          <xsl:for-each select="Device[DeviceConfiguration/iSCSIInitiatorConfiguration]">
            <tr>
              <td><xsl:value-of select="@Hostname"/></td>
              <td><xsl:value-of select="@DeviceType"/></td>
              <td><xsl:value-of select="DeviceConfiguration/iSCSIInitiatorConfiguration/@BandwidthSubscription"/></td>
              <td><xsl:value-of select="DeviceConfiguration/iSCSIInitiatorConfiguration/Toe1/@IPAddress"/></td>
              <td><xsl:value-of select="DeviceConfiguration/iSCSIInitiatorConfiguration/Toe2/@IPAddress"/></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>

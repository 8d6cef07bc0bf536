<?xml version="1.0" encoding="utf-8"?>
<!-- The events list answer in; one TransactionBlock per event out: FunctionName is the event's
     type (the name in Temp/FunctionMap.txt), then the event's own elements (terminal among them
     or among its attributes), then each attribute as an element named by its id. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <TransactionBlocks>
      <xsl:for-each select="//event">
        <TransactionBlock>
          <FunctionName><xsl:value-of select="type"/></FunctionName>
          <xsl:copy-of select="*[not(self::type or self::attribute)]"/>
          <xsl:for-each select="attribute">
            <xsl:element name="{name}"><xsl:value-of select="value"/></xsl:element>
          </xsl:for-each>
        </TransactionBlock>
      </xsl:for-each>
    </TransactionBlocks>
  </xsl:template>
</xsl:stylesheet>

<?xml version="1.0" encoding="utf-8"?>
<!-- The block's elements, its TerminalId among them, copied into a TransactionBlock. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/*">
    <TransactionBlock>
      <xsl:copy-of select="*"/>
    </TransactionBlock>
  </xsl:template>
</xsl:stylesheet>

namespace Agilent.B1500.Library.Schema
{
    /// <summary>
    /// Table schema for EasyEXPERT module database File.
    /// </summary>
    public class TableSchema
    {
        /// <summary>SQL command string to create table.</summary>
        public static string ModuleTables = @"CREATE TABLE modules( 
                                               guid        TEXT      PRIMARY KEY,  /* 0: */
                                               class       TEXT      NOT NULL,     /* 1: */
                                               properties  INTEGER   NOT NULL,     /* 2: */
                                               path        TEXT      DEFAULT NULL, /* 3: */ /* for compatibility of A.03.10 or before EasyEXPERT database */
                                               md5sum      TEXT      NOT NULL      /* 4: */
                                           );      
                                           
                                           CREATE INDEX modules_class_index 
                                           ON modules( class );
                                           
                                           
                                           CREATE TABLE dependencies(
                                               parent   TEXT    NOT NULL,        /* 0: */
                                               child    TEXT    NOT NULL         /* 1: */
                                           );
                                           
                                           CREATE INDEX dependencies_parent_index
                                           ON dependencies( parent );
          
                                           CREATE INDEX dependencies_child_index
                                           ON dependencies( child );
                                            
                                           CREATE TABLE metainfo( key, value );
                                           INSERT INTO metainfo(key, value ) VALUES('revision','1.0');";
    }
}
